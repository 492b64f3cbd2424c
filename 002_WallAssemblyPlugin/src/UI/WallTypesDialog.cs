/*
 * Presents a modal editor over a WallTypeEditor's library of wall types, and returns true only
 * after a successful save. Picking a row in the type grid lets LoadType fill the identity fields
 * and the layer grid. Picking a layer lets LoadLayerDetails fill the stud and batt fields. Every
 * edit writes straight into the library objects and then goes through Changed, which marks the
 * editor dirty, redraws the affected rows and reruns validation to enable or disable Save. The
 * shared _loading flag is raised while code fills controls, so their change events don't write
 * loaded values back as edits.
 */
using System.ComponentModel; // CancelEventArgs, for confirming unsaved changes
using System.Globalization;
using WallAssembly.Core.Data;
using WallAssembly.Core.Model;
using WallAssembly.Core.Units;
using Eto.Drawing;
using Eto.Forms;

namespace WallAssembly.Plugin.UI;

/// <summary>
/// The wall types editor: list the types on the left; pick one to edit its identity and
/// its layers; the bottom shows a to-scale preview of the selected type.
/// </summary>
public sealed class WallTypesDialog : Dialog<bool>
{
    /// <summary>
    /// Shown in the hatch drop-down for a layer without a pattern; the hatch setter maps it back to
    /// an empty pattern.
    /// </summary>
    private const string NoHatch = "(none)";
    /// <summary>
    /// Lower-cased enum names feed the category combo box, and the binding parses them back
    /// ignoring case, so "cavity" becomes LayerCategory.Cavity.
    /// </summary>
    private static readonly string[] Categories = Enum.GetNames(typeof(LayerCategory)).Select(n => n.ToLowerInvariant()).ToArray();
    private static readonly string[] Symbols = StudSpec.Symbols;

    private readonly WallTypeEditor _editor;
    private readonly List<string> _patterns;
    /// <summary>
    /// Callback that receives the library path when the user chooses to edit the file as text; it
    /// is called after this dialog closes.
    /// </summary>
    private readonly Action<string> _openJson;

    private readonly GridView _types = new GridView { ShowHeader = true, AllowMultipleSelection = false };
    private readonly GridView _layers = new GridView { ShowHeader = true, AllowMultipleSelection = false };
    private readonly TextBox _id = new TextBox();
    private readonly TextBox _description = new TextBox();
    private readonly TextBox _sideA = new TextBox { Width = 80 };
    private readonly TextBox _sideB = new TextBox { Width = 80 };
    private readonly Label _total = new Label();
    private readonly Drawable _preview = new Drawable { Height = 56 };
    private readonly Label _status = new Label { TextColor = Colors.DarkRed, Wrap = WrapMode.Word };
    private readonly Button _save = new Button { Text = "Save" };

    private readonly GroupBox _details = new GroupBox { Text = "Selected layer" };
    private readonly ColorPicker _color = new ColorPicker();
    private readonly CheckBox _holdsStuds = new CheckBox { Text = "Holds studs / furring" };
    private readonly TextBox _studSize = new TextBox { Width = 110 };
    private readonly TextBox _studWidth = new TextBox { Width = 60 };
    private readonly TextBox _studDepth = new TextBox { Width = 60 };
    private readonly TextBox _studSpacing = new TextBox { Width = 60 };
    private readonly DropDown _studSymbol = new DropDown { DataStore = Symbols };
    private readonly CheckBox _primary = new CheckBox { Text = "Main stud row (StudFace)" };
    private readonly CheckBox _batt = new CheckBox { Text = "Batt insulation" };
    private readonly TextBox _battPeriod = new TextBox { Width = 50, ToolTip = "Wave length, × layer thickness" };
    private readonly TextBox _battAmplitude = new TextBox { Width = 50, ToolTip = "Wave height, fraction of layer thickness (0–1)" };
    private readonly TextBox _battLoop = new TextBox { Width = 50, ToolTip = "0 = plain wave, above 1 = loops" };

    /// <summary>
    /// True while code fills controls from the model; every change handler returns early while it
    /// is set, so loading never counts as an edit.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set once closing has been decided (saved, discarded or handed to the JSON editor) so the
    /// Closing handler does not ask again.
    /// </summary>
    private bool _closingConfirmed;

    public WallTypesDialog(WallTypeEditor editor, IEnumerable<string> hatchPatterns, Action<string> openJson)
    {
        _editor = editor;
        _openJson = openJson;
        // Known patterns: none, then the loader's list and the hatches already in use.
        _patterns = new List<string> { NoHatch };
        // Duplicates are dropped ignoring case and the result is sorted the same way, so "Brick"
        // and "BRICK" appear once, with the first spelling met kept.
        _patterns.AddRange(hatchPatterns.Concat(editor.Library.Types.SelectMany(t => t.Layers)
            .Where(l => l.Hatch != null && !l.Hatch.IsNone).Select(l => l.Hatch.Pattern))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));

        Title = "Wall Types — " + editor.Path;
        Resizable = true;
        ClientSize = new Size(1180, 720);
        Padding = new Padding(10);

        BuildTypeGrid();
        BuildLayerGrid();
        WireEvents();

        AbortButton = new Button { Text = "Cancel" };
        AbortButton.Click += (s, e) => Close(false);
        Content = BuildLayout();
        DefaultButton = _save;

        // Selects the first type, if any, and fills every panel, so the dialog opens showing data.
        ReloadTypes();
    }

    /// <summary>
    /// Grid rows index the library directly, so this holds only while the grid's data list mirrors
    /// Library.Types; every command that adds or removes types reloads the grid for that reason.
    /// </summary>
    private WallType? SelectedType
    {
        get => _types.SelectedRow >= 0 && _types.SelectedRow < _editor.Library.Types.Count ? _editor.Library.Types[_types.SelectedRow] : null;
    }

    private WallLayer? SelectedLayer
    {
        // Same indexing rule for layers: the layer grid row is an index into the selected type's
        // Layers, and the result is null when nothing is selected or the index is out of range.
        get { var t = SelectedType; var i = _layers.SelectedRow; return t != null && i >= 0 && i < t.Layers.Count ? t.Layers[i] : null; }
    }

    internal static Button Button(string text, Action action, string? tip = null)
    {
        var b = new Button { Text = text, ToolTip = tip };
        b.Click += (s, e) => action();
        return b;
    }

    /// <summary>
    /// Wraps an assignment so it can sit in a bool-returning setter; it always reports success,
    /// leaving parse failures to the caller's own test.
    /// </summary>
    internal static bool Apply(Action action)
    {
        action();
        return true;
    }

    private Control BuildLayout()
    {
        var left = new DynamicLayout { Spacing = new Size(4, 4) };
        left.Add(new Label { Text = "Wall types" });
        // yscale lets the grid take the spare height; the trailing null in the button row is a
        // spacer that keeps the buttons at natural size on the left.
        left.Add(_types, yscale: true);
        left.AddSeparateRow(
            Button("New", NewType),
            Button("Duplicate", DuplicateType),
            Button("Delete", DeleteType),
            null);

        var identity = new TableLayout { Spacing = new Size(6, 4) };
        identity.Rows.Add(new TableRow(new Label { Text = "ID" }, _id, new Label { Text = "Description" },
            new TableCell(_description, true)));
        identity.Rows.Add(new TableRow(new Label { Text = "Side A label" }, _sideA, new Label { Text = "Side B label" },
            new TableCell(_sideB, false)));

        var layer = new TableLayout { Spacing = new Size(6, 4) };
        layer.Rows.Add(new TableRow(new Label { Text = "Color" }, _color, null, _holdsStuds, null));
        layer.Rows.Add(new TableRow(
            new Label { Text = "Size" }, _studSize, new Label { Text = "Width" }, _studWidth, new Label { Text = "Depth" }, _studDepth,
            new Label { Text = "Spacing o.c." }, _studSpacing, new Label { Text = "Symbol" }, _studSymbol, _primary, null));
        layer.Rows.Add(new TableRow(null, _batt, new Label { Text = "Wave length" }, _battPeriod,
            new Label { Text = "Height" }, _battAmplitude, new Label { Text = "Loop" }, _battLoop, null));
        _details.Content = layer;

        var right = new DynamicLayout { Spacing = new Size(4, 6) };
        right.Add(identity);
        right.AddSeparateRow(new Label { Text = "Layers, Side A → Side B (thickness accepts 5 1/2, 5-1/2, 11/16 or 0.625)" }, null, _total);
        right.Add(_layers, yscale: true);
        right.AddSeparateRow(Button("Add layer", AddLayer), Button("Duplicate", DuplicateLayer), Button("Delete", DeleteLayer),
            Button("Move up", () => MoveLayer(-1)), Button("Move down", () => MoveLayer(1)), null);
        right.Add(_details);
        right.Add(_preview);

        var bottom = new DynamicLayout { Spacing = new Size(6, 6) };
        bottom.Add(_status);
        bottom.AddSeparateRow(Button("Open JSON…", OpenJson, "Edit the file as text instead"), null, AbortButton, _save);

        var main = new TableLayout { Spacing = new Size(10, 10) };
        // Only the right column scales with width, and ScaleHeight gives the top row the spare
        // height so the status area stays compact.
        main.Rows.Add(new TableRow(new TableCell(left, false), new TableCell(right, true)) { ScaleHeight = true });
        main.Rows.Add(new TableRow(new TableCell(bottom, true), null));
        return main;
    }

    // ---- grids --------------------------------------------------------------------------

    private void BuildTypeGrid()
    {
        _types.Width = 190;
        _types.Columns.Add(new GridColumn
        {
            HeaderText = "Type", Width = 80,
            DataCell = new TextBoxCell { Binding = Binding.Delegate<WallType, string>(t => t.Id) }
        });
        _types.Columns.Add(new GridColumn
        {
            HeaderText = "Total", Width = 90,
            DataCell = new TextBoxCell { Binding = Binding.Delegate<WallType, string>(t => t.TotalThickness.Format(16)) }
        });
    }

    private void BuildLayerGrid()
    {
        // Builds an editable text column whose setter returns false when the text can't be read;
        // on failure the model keeps its value and a status message appears instead of a change
        // being marked.
        GridColumn Text(string header, Func<WallLayer, string> get, Func<WallLayer, string, bool> set, int width)
        {
            return new GridColumn
            {
                HeaderText = header, Editable = true, Width = width,
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate(get, (l, v) =>
                    {
                        // The message lasts until the next RefreshSummary, which rewrites the
                        // status line on any later change.
                        if (set(l, v)) Changed(); else ShowStatus($"Could not read \"{v}\" for {header}; kept the previous value.");
                    })
                }
            };
        }

        _layers.Columns.Add(Text("Name", l => l.Name, (l, v) => Apply(() => l.Name = v), 250));
        _layers.Columns.Add(Text("Sublayer", l => l.Layer, (l, v) => Apply(() => l.Layer = v.Trim()), 140));
        _layers.Columns.Add(Text("Thickness", l => l.Thickness.Format(16), (l, v) =>
        {
            // Inches.TryParse accepts the forms named in the layers heading, so "5 1/2" sets 5.5;
            // text it rejects returns false and the old thickness stays.
            if (!Inches.TryParse(v, out var inches)) return false;
            l.Thickness = inches; return true;
        }, 80));
        _layers.Columns.Add(new GridColumn
        {
            HeaderText = "Category", Editable = true, Width = 90,
            DataCell = new ComboBoxCell
            {
                DataStore = Categories,
                Binding = Binding.Delegate<WallLayer, object>(l => l.Category.ToString().ToLowerInvariant(),
                    (l, v) => { if (Enum.TryParse<LayerCategory>(v as string, true, out var c)) l.Category = c; Changed(); })
            }
        });
        _layers.Columns.Add(new GridColumn
        {
            HeaderText = "Hatch", Editable = true, Width = 110,
            DataCell = new ComboBoxCell
            {
                DataStore = _patterns,
                Binding = Binding.Delegate<WallLayer, object>(l => Hatch(l).IsNone ? NoHatch : Hatch(l).Pattern,
                    (l, v) => { var p = v as string ?? ""; Hatch(l).Pattern = p == NoHatch ? "" : p; Changed(); })
            }
        });
        _layers.Columns.Add(new GridColumn
        {
            HeaderText = "Fit", Editable = true, Width = 40,
            DataCell = new CheckBoxCell
            {
                Binding = Binding.Delegate<WallLayer, bool?>(l => Hatch(l).Fit, (l, v) => { Hatch(l).Fit = v == true; Changed(); })
            }
        });
        // The && runs Apply only after TryNum succeeds; with invariant culture "1.5" parses but
        // "1,5" does not, so the old value stays.
        _layers.Columns.Add(Text("Scale", l => Num(Hatch(l).Scale), (l, v) => TryNum(v, out var d) && Apply(() => Hatch(l).Scale = d), 60));
        _layers.Columns.Add(Text("Rotation°", l => Num(Hatch(l).Rotation), (l, v) => TryNum(v, out var d) && Apply(() => Hatch(l).Rotation = d), 70));
        _layers.Columns.Add(Text("Print mm", l => Num(l.PrintWidth), (l, v) => TryNum(v, out var d) && Apply(() => l.PrintWidth = d), 70));
        _layers.Columns.Add(new GridColumn
        {
            HeaderText = "Outline", Editable = true, Width = 60,
            DataCell = new CheckBoxCell { Binding = Binding.Delegate<WallLayer, bool?>(l => l.Boundary, (l, v) => { l.Boundary = v == true; Changed(); }) }
        });
        _layers.Columns.Add(new GridColumn
        {
            HeaderText = "Studs", Width = 110,
            DataCell = new TextBoxCell { Binding = Binding.Delegate<WallLayer, string>(l => l.Studs is { } s ? s.Size + (l.Primary ? "  (main)" : "") : "") }
        });
    }

    /// <summary>
    /// Creates and attaches an empty HatchSpec on first access, so any hatch column read or write
    /// gives a layer without one a hatch object.
    /// </summary>
    private static HatchSpec Hatch(WallLayer layer) => layer.Hatch ??= new HatchSpec();

    /// <summary>
    /// Up to four decimals in invariant culture: 1.23456 shows as "1.2346" and 2 shows as "2".
    /// </summary>
    private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static bool TryNum(string v, out double d) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);

    // ---- events -------------------------------------------------------------------------

    private void WireEvents()
    {
        // Selection events raised while a grid's data is being replaced are ignored; the loading
        // code fills the panels itself afterwards.
        _types.SelectionChanged += (s, e) => { if (!_loading) LoadType(); };
        _layers.SelectionChanged += (s, e) => { if (!_loading) LoadLayerDetails(); };

        // Each identity field writes straight into the selected type; only the ID is trimmed.
        _id.TextChanged += (s, e) => EditType(t => t.Id = _id.Text.Trim(), refreshTypes: true);
        _description.TextChanged += (s, e) => EditType(t => t.Description = _description.Text);
        _sideA.TextChanged += (s, e) => EditType(t => t.SideA = _sideA.Text);
        _sideB.TextChanged += (s, e) => EditType(t => t.SideB = _sideB.Text);

        // Stores the colour as #RRGGBB from the picker's byte channels, so 255, 128, 0 becomes
        // "#FF8000"; alpha is dropped.
        _color.ValueChanged += (s, e) => EditLayer(l => l.Color = $"#{_color.Value.Rb:X2}{_color.Value.Gb:X2}{_color.Value.Bb:X2}");
        // reloadDetails refills and re-enables the stud fields after SetHoldsStuds adds or removes
        // the stud spec.
        _holdsStuds.CheckedChanged += (s, e) => EditLayer(l => _editor.SetHoldsStuds(l, _holdsStuds.Checked == true), reloadDetails: true);
        _studSize.TextChanged += (s, e) => EditStuds(st => st.Size = _studSize.Text.Trim());
        // Text that Inches.TryParse rejects leaves the value unchanged, so half-typed entries
        // don't overwrite it.
        _studWidth.TextChanged += (s, e) => EditStuds(st => { if (Inches.TryParse(_studWidth.Text, out var v)) st.Width = v; });
        _studDepth.TextChanged += (s, e) => EditStuds(st => { if (Inches.TryParse(_studDepth.Text, out var v)) st.Depth = v; });
        _studSpacing.TextChanged += (s, e) => EditStuds(st => { if (Inches.TryParse(_studSpacing.Text, out var v)) st.Spacing = v; });
        _studSymbol.SelectedValueChanged += (s, e) => EditStuds(st => st.Symbol = _studSymbol.SelectedValue as string ?? StudSpec.SymbolX);

        // Turning batt on keeps an existing BattSpec or creates a default one, and turning it off
        // drops it; the details then reload to enable or clear the wave fields.
        _batt.CheckedChanged += (s, e) => EditLayer(l => l.Batt = _batt.Checked == true ? (l.Batt ?? new BattSpec()) : null, reloadDetails: true);
        _battPeriod.TextChanged += (s, e) => EditBatt(b => { if (TryNum(_battPeriod.Text, out var v)) b.Period = v; });
        _battAmplitude.TextChanged += (s, e) => EditBatt(b => { if (TryNum(_battAmplitude.Text, out var v)) b.Amplitude = v; });
        _battLoop.TextChanged += (s, e) => EditBatt(b => { if (TryNum(_battLoop.Text, out var v)) b.Loop = v; });
        // Handled apart from EditLayer because SetPrimary works on the type and a row index rather
        // than on one layer object.
        _primary.CheckedChanged += (s, e) =>
        {
            if (_loading || SelectedType == null) return;
            _editor.SetPrimary(SelectedType, _layers.SelectedRow, _primary.Checked == true);
            ReloadLayerRow();
            Changed();
        };

        _preview.Paint += PaintPreview;
        _save.Click += (s, e) => Save();
        Closing += (s, e) =>
        {
            // Asks only when closing would lose edits: the prompt is skipped once closing is
            // confirmed, when the result is already true, or when nothing is dirty, and answering
            // No cancels the close.
            if (_closingConfirmed || Result || !_editor.IsDirty) return;
            if (MessageBox.Show(this, "Discard your changes to the wall types?", "Wall Types",
                MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) != DialogResult.Yes)
                e.Cancel = true;
            else _closingConfirmed = true;
        };
    }

    private void EditType(Action<WallType> edit, bool refreshTypes = false)
    {
        // All the edit helpers do nothing while loading or with nothing selected, so control
        // events fired by LoadType or LoadLayerDetails never reach the model.
        if (_loading || SelectedType == null) return;
        edit(SelectedType);
        if (refreshTypes) _types.ReloadData(_types.SelectedRow);
        Changed();
    }

    private void EditLayer(Action<WallLayer> edit, bool reloadDetails = false)
    {
        if (_loading || SelectedLayer == null) return;
        edit(SelectedLayer);
        if (reloadDetails) LoadLayerDetails();
        ReloadLayerRow();
        Changed();
    }

    private void EditStuds(Action<StudSpec> edit)
    {
        // Returns early when the layer has no stud spec, so stud text typed into blank or disabled
        // fields changes nothing.
        if (_loading || SelectedLayer?.Studs == null) return;
        edit(SelectedLayer.Studs);
        ReloadLayerRow();
        Changed();
    }

    private void EditBatt(Action<BattSpec> edit)
    {
        // No row reload here because no layer grid column shows batt values; only validation and
        // the preview need refreshing, through Changed.
        if (_loading || SelectedLayer?.Batt == null) return;
        edit(SelectedLayer.Batt);
        Changed();
    }

    /// <summary>
    /// Shared post-edit step: it marks the editor dirty, redraws the selected type row (its total
    /// may have changed) and reruns validation.
    /// </summary>
    private void Changed()
    {
        if (_loading) return;
        _editor.MarkChanged();
        if (_types.SelectedRow >= 0) _types.ReloadData(_types.SelectedRow);
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var t = SelectedType;
        _total.Text = t == null ? "" : "Total " + t.TotalThickness.Format(16);
        _preview.Invalidate();
        var problems = _editor.Validate();
        _save.Enabled = problems.Count == 0;
        // Shows at most four problems, so six problems give four lines followed by "…and 2 more.";
        // Save stays disabled until the list is empty.
        if (problems.Count > 0) ShowStatus(string.Join(Environment.NewLine, problems.Take(4)) + (problems.Count > 4 ? $"{Environment.NewLine}…and {problems.Count - 4} more." : ""));
        else ShowStatus(_editor.IsDirty ? "Unsaved changes." : "");
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        // Colour is chosen by the text: the unsaved notice is grey, and everything else, including
        // problems and parse errors, is dark red.
        _status.TextColor = text.StartsWith("Unsaved") ? Colors.DimGray : Colors.DarkRed;
    }

    // ---- loading ------------------------------------------------------------------------

    private void ReloadTypes(int select = 0)
    {
        // Setting DataStore can raise selection events; the flag keeps them from loading a
        // half-replaced state.
        _loading = true;
        // ToList makes a snapshot, so the grid must be reloaded after any change to the library's
        // list of types.
        _types.DataStore = _editor.Library.Types.ToList();
        _loading = false;
        // Clamps the requested row into range: asking for row 5 with three types selects row 2,
        // and a negative request selects row 0.
        if (_editor.Library.Types.Count > 0) _types.SelectedRow = Math.Max(0, Math.Min(select, _editor.Library.Types.Count - 1));
        // Called explicitly so the panels are filled whether or not setting SelectedRow raised a
        // selection event.
        LoadType();
    }

    private void LoadType(int selectLayer = 0)
    {
        var t = SelectedType;
        _loading = true;
        _id.Text = t?.Id ?? "";
        _description.Text = t?.Description ?? "";
        _sideA.Text = t?.SideA ?? "";
        _sideB.Text = t?.SideB ?? "";
        _layers.DataStore = t?.Layers.ToList() ?? new List<WallLayer>();
        _loading = false;
        // The selection is set after _loading is cleared, with the same clamping as ReloadTypes;
        // LoadLayerDetails then fills the panel for whichever row ended up selected.
        if (t != null && t.Layers.Count > 0) _layers.SelectedRow = Math.Max(0, Math.Min(selectLayer, t.Layers.Count - 1));
        LoadLayerDetails();
        RefreshSummary();
    }

    private void LoadLayerDetails()
    {
        var layer = SelectedLayer;
        _loading = true;
        // With no layer selected, the details group is disabled and its controls keep their
        // previous contents.
        _details.Enabled = layer != null;
        if (layer != null)
        {
            // The parse result is not checked; r, g and b are used as TryParseColor leaves them.
            WallTypeLoader.TryParseColor(layer.Color, out var r, out var g, out var b);
            _color.Value = Eto.Drawing.Color.FromArgb(r, g, b);
            _holdsStuds.Checked = layer.Studs != null;
            var st = layer.Studs;
            var batt = layer.Batt;
            foreach (var control in new Control[] { _studSize, _studWidth, _studDepth, _studSpacing, _studSymbol, _primary })
                control.Enabled = st != null;
            // Overrides the loop above, so the main-stud-row box is available only for cavity
            // layers that hold studs.
            _primary.Enabled = st != null && layer.Category == LayerCategory.Cavity;
            _studSize.Text = st?.Size ?? "";
            _studWidth.Text = st == null ? "" : Inches.Format(st.Width, 16);
            _studDepth.Text = st == null ? "" : Inches.Format(st.Depth, 16);
            _studSpacing.Text = st == null ? "" : Inches.Format(st.Spacing, 16);
            _studSymbol.SelectedValue = st?.Symbol ?? StudSpec.SymbolX;
            _primary.Checked = layer.Primary;
            _batt.Checked = batt != null;
            // Batt is offered on cavity and face layers, and stays enabled on any layer that
            // already has one so it can be switched off.
            _batt.Enabled = layer.Category == LayerCategory.Cavity || layer.Category == LayerCategory.Face || batt != null;
            foreach (var control in new Control[] { _battPeriod, _battAmplitude, _battLoop })
                control.Enabled = batt != null;
            _battPeriod.Text = batt == null ? "" : Num(batt.Period);
            _battAmplitude.Text = batt == null ? "" : Num(batt.Amplitude);
            _battLoop.Text = batt == null ? "" : Num(batt.Loop);
        }
        _loading = false;
        _preview.Invalidate();
    }

    private void ReloadLayerRow()
    {
        // Refreshes only the selected layer row, leaving the rest of the grid as it is.
        if (_layers.SelectedRow >= 0) _layers.ReloadData(_layers.SelectedRow);
    }

    // ---- commands -----------------------------------------------------------------------

    private void NewType() { _editor.AddType(); ReloadTypes(_editor.Library.Types.Count - 1); Changed(); _id.Focus(); }
    /// <summary>
    /// The copy is selected at i + 1, directly after its source, and ID gets focus so the copy can
    /// be renamed.
    /// </summary>
    private void DuplicateType() { if (SelectedType == null) return; var i = _types.SelectedRow; _editor.DuplicateType(i); ReloadTypes(i + 1); Changed(); _id.Focus(); }
    private void DeleteType()
    {
        var t = SelectedType;
        if (t == null || MessageBox.Show(this, "Delete wall type " + t.Id + "? (Walls already drawn are not affected.)", "Wall Types",
            MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes) return;
        var i = _types.SelectedRow;
        // Reselecting the same index lands on the following type, or on the new last type when the
        // last one was deleted, through the clamp in ReloadTypes.
        _editor.DeleteType(i);
        ReloadTypes(i);
        Changed();
    }

    private void AddLayer()
    {
        var t = SelectedType; if (t == null) return;
        var i = _layers.SelectedRow;
        _editor.AddLayer(t, i);
        // With no layer selected, the selection goes to the last layer; otherwise it goes to the
        // row after the old selection, so row 2 becomes row 3.
        LoadType(i < 0 ? t.Layers.Count - 1 : i + 1);
        Changed();
    }

    private void DuplicateLayer()
    {
        var t = SelectedType; if (t == null || SelectedLayer == null) return;
        var i = _layers.SelectedRow;
        _editor.DuplicateLayer(t, i);
        LoadType(i + 1);
        Changed();
    }

    private void DeleteLayer()
    {
        var t = SelectedType; if (t == null || SelectedLayer == null) return;
        var i = _layers.SelectedRow;
        _editor.DeleteLayer(t, i);
        // Reusing the index selects the next layer, clamped to the last layer when needed.
        LoadType(i);
        Changed();
    }

    private void MoveLayer(int delta)
    {
        var t = SelectedType; if (t == null || SelectedLayer == null) return;
        // MoveLayer returns the layer's new index, so the selection follows the moved layer.
        var newIndex = _editor.MoveLayer(t, _layers.SelectedRow, delta);
        LoadType(newIndex);
        Changed();
    }

    private void OpenJson()
    {
        // Confirmation is needed only when edits would be lost; the path goes to the callback only
        // after Close, and nothing is opened when the path is null.
        if (_editor.IsDirty && MessageBox.Show(this, "Opening the JSON closes this dialog without saving. Continue?", "Wall Types",
            MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default) != DialogResult.Yes) return;
        _closingConfirmed = true;
        Close(false);
        if (_editor.Path != null) _openJson(_editor.Path);
    }

    private void Save()
    {
        // HasChangedOnDisk guards against overwriting changes made to the file after it was
        // loaded; declining returns with the dialog still open.
        if (_editor.HasChangedOnDisk() && MessageBox.Show(this,
            "The wall types file was changed by someone else since you opened it.\n\nSave anyway and replace their changes? (Their version is kept as wall-types.json.bak.)",
            "Wall Types", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes) return;
        // Only load, I/O and permission failures are reported here, and they keep the dialog open;
        // other exceptions propagate.
        try { _editor.Save(); }
        catch (Exception ex) when (ex is WallTypeLoadException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not save: " + ex.Message, "Wall Types", MessageBoxButtons.OK, MessageBoxType.Error);
            return;
        }
        // Close(true) sets Result to true, which the Closing handler also treats as needing no
        // prompt.
        _closingConfirmed = true;
        Close(true);
    }

    // ---- preview ------------------------------------------------------------------------

    private void PaintPreview(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var type = SelectedType;
        var size = _preview.Size;
        g.FillRectangle(Colors.White, 0, 0, size.Width, size.Height);
        if (type == null || type.Layers.Count == 0) return;

        using var font = SystemFonts.Default();
        const float padding = 6, labelWidth = 60;
        var top = padding;
        // Bar height is the control height less the top padding and a 20-pixel strip for the
        // caption, so 56 - 6 - 20 = 30 pixels.
        var height = size.Height - padding - 20;
        var width = size.Width - labelWidth * 2;
        // The floor keeps an all-zero total from causing a divide by zero.
        var total = Math.Max(type.TotalThickness, 1e-9);
        var x = labelWidth;
        for (var i = 0; i < type.Layers.Count; i++)
        {
            var layer = type.Layers[i];
            // Each layer's width is its share of the total: 0.5 in of an 8 in wall in a 480-pixel
            // preview (360 pixels after the two 60-pixel label margins) is 22.5 pixels, and
            // negative thicknesses draw at zero width.
            var w = (float)(Math.Max(0, layer.Thickness) / total * width);
            WallTypeLoader.TryParseColor(layer.Color, out var r, out var gg, out var b);
            // Alpha 140 keeps the fill translucent; a diagonal line marks stud-holding layers, and
            // the layer selected in the grid gets a red outline.
            g.FillRectangle(Eto.Drawing.Color.FromArgb(r, gg, b, 140), x, top, w, height);
            if (layer.Studs != null) g.DrawLine(Colors.Black, x, top, x + w, top + height);
            g.DrawRectangle(i == _layers.SelectedRow ? Colors.Red : Colors.Black, x, top, w, height);
            x += w;
        }
        // The side labels sit in the left and right margins, roughly centred on the bar, with the
        // type ID and total drawn below it.
        g.DrawText(font, Colors.DarkRed, 4, top + height / 2 - 8, type.SideA);
        g.DrawText(font, Colors.Black, size.Width - labelWidth + 6, top + height / 2 - 8, type.SideB);
        g.DrawText(font, Colors.Black, labelWidth, top + height + 3, "Type " + type.Id + ": " + type.TotalThickness.Format(16));
    }
}
