/*
 * Runs a two-stage wall command. The user first selects curves, then picks a point that sets the
 * side the walls are built toward. In both stages, command-line options edit a CommandState, and
 * each option click clears and re-adds the options so they show current values. The state is
 * seeded from the plugin's persistent settings and written back only once a side point is
 * accepted, so a cancelled run leaves earlier choices intact. ReadInputs maps each curve into a
 * WallInput. GetWallSide builds one result per input for the picked point, and WallWriter adds
 * each successful wall to the document while failures are reported per curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using WallAssembly.Core.Data;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;
using WallAssembly.Plugin.Adapters;
using WallAssembly.Plugin.Input;
using WallAssembly.Plugin.Output;

namespace WallAssembly.Plugin
{
    public class WallAssemblyCommand : Command
    {
        public static WallAssemblyCommand Instance { get; private set; }

        private const string LastTypeSetting = "LastType";
        private const string DeleteInputSetting = "DeleteInput";
        private const string AlignmentSetting = "Alignment";
        private const string FlipSetting = "Flip";
        private const string StudsSetting = "Studs";
        private const string ViewSetting = "View";
        /// <summary>
        /// Order must match the ViewMode enum, because AddOptions passes (int)state.View as the
        /// list index and ReadOptions casts the chosen index back to ViewMode.
        /// </summary>
        private static readonly string[] ViewNames = { "Auto", "Plan", "Section" };
        /// <summary>
        /// AlignmentNames and AlignmentValues are parallel arrays: list entry i shows
        /// AlignmentNames[i] and selects AlignmentValues[i], so both must keep the same order and
        /// length.
        /// </summary>
        private static readonly string[] AlignmentNames = { "Face", "Centerline", "StudFace" };
        private static readonly WallAlignment[] AlignmentValues =
            { WallAlignment.Face, WallAlignment.Centerline, WallAlignment.StudFace };

        /// Everything that chooses what gets built. It is saved in the plugin
        /// settings, so it survives across commands.
        private sealed class CommandState
        {
            public WallTypeLibrary Library;
            public string[] OptionNames;
            /// <summary>
            /// Indexes both Library.Types and OptionNames, which TypeOptionNames builds one-to-one
            /// in the same order, so a Type list index is also a type index.
            /// </summary>
            public int TypeIndex;
            public bool DeleteInput;
            public WallAlignment Alignment;
            public bool Flip;
            public bool Studs;
            public ViewMode View;
            /// <summary>
            /// Captured once at command start from the active viewport, or world XY when there is
            /// no active view; it only matters when View is Auto.
            /// </summary>
            public Plane ConstructionPlane;

            public WallType Type => Library.Types[TypeIndex];

            /// <summary>
            /// Auto compares the construction-plane normal with world Z. A front plane with normal
            /// (0,-1,0) gives 0, below 0.5, so Section. The world top plane gives 1, so Plan. A
            /// normal 60° off vertical gives exactly 0.5, which is not below 0.5, so Plan.
            /// </summary>
            public DraftView ResolvedView =>
                View == ViewMode.Plan ? DraftView.Plan :
                View == ViewMode.Section ? DraftView.Section :
                Math.Abs(ConstructionPlane.ZAxis * Vector3d.ZAxis) < 0.5 ? DraftView.Section : DraftView.Plan;

            /// <summary>
            /// Must run after every option change, because GetWallSide holds this same options
            /// object and reads these fields when rebuilt.
            /// </summary>
            public void ApplyTo(WallOptions options)
            {
                options.Alignment = Alignment;
                options.Flip = Flip;
                options.Studs = Studs;
                options.View = ResolvedView;
            }
        }

        /// <summary>
        /// Holds the indexes returned when options are added, so ReadOptions can tell which one was
        /// clicked. A list left at -1 was not added and matches no option index. Flip and Studs
        /// stay null in the curve stage.
        /// </summary>
        private sealed class OptionIndexes
        {
            public int Type = -1;
            public int Alignment = -1;
            public int View = -1;
            public OptionToggle DeleteInput, Flip, Studs;
        }

        private enum ViewMode
        {
            Auto,
            Plan,
            Section
        }

        public WallAssemblyCommand()
        {
            Instance = this;
        }

        public override string EnglishName => "WallAssembly";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            WallAssemblyPlugin plugin = WallAssemblyPlugin.Instance;

            WallTypeLibrary library;
            try
            {
                // A load failure prints the file path and the loader's message, and the command
                // ends before any prompt.
                library = plugin.LoadLibrary();
            }
            catch (WallTypeLoadException ex)
            {
                RhinoApp.WriteLine("WallAssembly: " + plugin.TypesPath);
                RhinoApp.WriteLine(ex.Message);
                return Result.Failure;
            }

            PersistentSettings settings = plugin.Settings;
            // FindIndex gives -1 when no type id matches the saved one (compared
            // case-insensitively), so Math.Max falls back to the first type. Alignment and View
            // fall back to Face and Auto when the saved text does not parse, and Studs defaults to
            // on.
            var state = new CommandState
            {
                Library = library,
                TypeIndex = Math.Max(0, library.Types.FindIndex(t => string.Equals(
                    t.Id, settings.GetString(LastTypeSetting, ""), StringComparison.OrdinalIgnoreCase))),
                OptionNames = TypeOptionNames(library),
                DeleteInput = settings.GetBool(DeleteInputSetting, false),
                Alignment = Enum.TryParse(settings.GetString(AlignmentSetting, ""), out WallAlignment alignment)
                    ? alignment : WallAlignment.Face,
                Flip = settings.GetBool(FlipSetting, false),
                Studs = settings.GetBool(StudsSetting, true),
                View = Enum.TryParse(settings.GetString(ViewSetting, ""), out ViewMode view) ? view : ViewMode.Auto,
                ConstructionPlane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY
            };

            var getLines = new GetObject();
            getLines.SetCommandPrompt("Select lines, polylines, arcs or curves for walls");
            getLines.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            getLines.SubObjectSelect = false;
            getLines.GroupSelect = false;

            GetResult lineResult;
            // Each option click returns GetResult.Option. The options are re-added from the
            // updated state and the current type is reprinted before prompting again. Any other
            // result ends the loop.
            while (true)
            {
                getLines.ClearCommandOptions();
                var lineOptions = AddOptions(getLines, state, sidePick: false);
                PrintType(state);

                // At least one curve; a maximum of 0 sets no upper limit.
                lineResult = getLines.GetMultiple(1, 0);
                if (lineResult != GetResult.Option) break;
                ReadOptions(getLines, lineOptions, state);
            }
            // Cancel or any non-object result ends the run without saving settings.
            if (lineResult != GetResult.Object)
                return Result.Cancel;

            List<WallInput> inputs = ReadInputs(doc, getLines.Objects());
            // Every selected curve was rejected, and ReadInputs has already printed why.
            if (inputs.Count == 0)
                return Result.Failure;

            // Factor from inches to model units, e.g. 1 in an inch model or 25.4 in a millimetre
            // model; type thicknesses are reported in inches in the summary below.
            double unitScale = RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem);
            var options = new WallOptions
            {
                Scale = unitScale,
                AngleTolerance = Math.Max(doc.ModelAngleToleranceRadians, 0.035)
            };
            state.ApplyTo(options);

            var getSide = new GetWallSide(inputs, options, state.Type, doc.ModelAbsoluteTolerance);
            GetResult side;
            while (true)
            {
                getSide.SetCommandPrompt(
                    $"{state.ResolvedView} — side to build the wall toward (red = {state.Type.SideA}, black = {state.Type.SideB})");
                getSide.ClearCommandOptions();
                var sideOptions = AddOptions(getSide, state, sidePick: true);

                side = getSide.Get();
                if (side != GetResult.Option) break;

                // Update the state, copy it into the shared options and rebuild the getter with
                // the possibly new type; the type line is printed only when the type actually
                // changed.
                bool typeChanged = ReadOptions(getSide, sideOptions, state);
                state.ApplyTo(options);
                getSide.Rebuild(state.Type);
                if (typeChanged) PrintType(state);
            }
            if (side != GetResult.Point)
                return Result.Cancel;

            Point3d sidePoint = getSide.Point();
            // Settings are saved as soon as a point is picked, before building, so they persist
            // even if every wall then fails.
            settings.SetString(LastTypeSetting, state.Type.Id);
            settings.SetBool(DeleteInputSetting, state.DeleteInput);
            settings.SetString(AlignmentSetting, state.Alignment.ToString());
            settings.SetBool(FlipSetting, state.Flip);
            settings.SetBool(StudsSetting, state.Studs);
            settings.SetString(ViewSetting, state.View.ToString());

            var output = new WallWriter(doc, library, new HatchPatternResolver(doc, WallAssemblyPlugin.PatternFilePath), unitScale);
            int built = 0;
            // ForPoint yields one WallBuild per input; a null Wall means that input failed, with
            // the reason in Error.
            foreach (WallBuild build in getSide.ForPoint(sidePoint))
            {
                if (build.Wall == null)
                {
                    RhinoApp.WriteLine("WallAssembly: " + build.Error);
                    continue;
                }

                // options.View holds the resolved Plan or Section, never Auto.
                output.Write(build.Wall, build.Input.Mapper, options.View);
                built++;
                // The source curve is removed only after its wall was written, so curves that
                // failed to build stay in the document.
                if (state.DeleteInput) doc.Objects.Delete(build.Input.Source, true);
            }

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // No wall was drawn; the settings saved above are kept anyway.
            if (built == 0)
                return Result.Failure;

            // The "could not be drawn" count is inputs minus built, so it covers build failures
            // only; curves rejected in ReadInputs are not in inputs and are not counted here.
            RhinoApp.WriteLine(
                $"WallAssembly: drew {built} Type {state.Type.Id} wall{(built == 1 ? "" : "s")} in {options.View.ToString().ToLowerInvariant()} " +
                $"({state.Type.Layers.Count} layers, {state.Type.TotalThickness:0.###}\" thick, each grouped)." +
                (built < inputs.Count ? $" {inputs.Count - built} could not be drawn (see above)." : ""));

            return Result.Success;
        }

        private static List<WallInput> ReadInputs(RhinoDoc doc, ObjRef[] objRefs)
        {
            // Reads the active construction plane again, falling back to world XY as RunCommand
            // does.
            Plane construction = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
            var inputs = new List<WallInput>();
            for (int i = 0; i < objRefs.Length; i++)
            {
                // Messages are numbered from 1 only when several curves were selected, e.g. "Curve
                // 2: …".
                string prefix = objRefs.Length > 1 ? $"Curve {i + 1}: " : "";
                Curve geometry = objRefs[i].Curve();
                if (geometry == null)
                {
                    RhinoApp.WriteLine("WallAssembly: " + prefix + "could not read the selected curve.");
                    continue;
                }

                if (!PlaneMapper.TryCreate(geometry, construction, doc.ModelAbsoluteTolerance,
                        doc.ModelAngleToleranceRadians, out PlaneMapper mapper, out WallPath path, out string error))
                {
                    RhinoApp.WriteLine("WallAssembly: " + prefix + error);
                    continue;
                }

                // Stores the 1-based curve number when several curves were selected, and 0 for a
                // single curve.
                inputs.Add(new WallInput(objRefs[i], path, mapper, objRefs.Length > 1 ? i + 1 : 0));
            }

            return inputs;
        }

        /// <summary>
        /// Type and DeleteInput appear in both stages. View, Alignment, Flip and Studs are added
        /// only while picking the side, where they affect the result. The order of the calls sets
        /// the order on the command line.
        /// </summary>
        private static OptionIndexes AddOptions(GetBaseClass getter, CommandState state, bool sidePick)
        {
            var options = new OptionIndexes
            {
                DeleteInput = new OptionToggle(state.DeleteInput, "No", "Yes")
            };
            options.Type = getter.AddOptionList("Type", state.OptionNames, state.TypeIndex);

            if (sidePick)
            {
                options.View = getter.AddOptionList(ViewSetting, ViewNames, (int)state.View);
                options.Alignment = getter.AddOptionList(AlignmentSetting, AlignmentNames, Array.IndexOf(AlignmentValues, state.Alignment));

                var flip = new OptionToggle(state.Flip, "No", "Yes");
                // The toggle is passed by ref and its object is kept, so ReadOptions can read
                // CurrentValue after the get returns.
                getter.AddOptionToggle(FlipSetting, ref flip);
                options.Flip = flip;

                var studs = new OptionToggle(state.Studs, "Off", "On");
                getter.AddOptionToggle(StudsSetting, ref studs);
                options.Studs = studs;
            }

            getter.AddOptionToggle(DeleteInputSetting, ref options.DeleteInput);
            return options;
        }

        /// <summary>
        /// The toggles are copied on every call, since their CurrentValue follows their clicks.
        /// List choices are applied only for the option that was clicked. The method returns true
        /// only when a different type was chosen.
        /// </summary>
        private static bool ReadOptions(GetBaseClass getter, OptionIndexes options, CommandState state)
        {
            state.DeleteInput = options.DeleteInput.CurrentValue;
            if (options.Flip != null) state.Flip = options.Flip.CurrentValue;
            if (options.Studs != null) state.Studs = options.Studs.CurrentValue;

            CommandLineOption option = getter.Option();
            if (option == null) return false;

            // An index left at -1 never equals a real option index, so lists absent from this
            // stage are ignored.
            if (option.Index == options.Alignment)
                state.Alignment = AlignmentValues[option.CurrentListOptionIndex];
            if (option.Index == options.View)
                state.View = (ViewMode)option.CurrentListOptionIndex;
            if (option.Index == options.Type && option.CurrentListOptionIndex != state.TypeIndex)
            {
                state.TypeIndex = option.CurrentListOptionIndex;
                return true;
            }

            return false;
        }

        private static void PrintType(CommandState state)
        {
            WallType type = state.Type;
            RhinoApp.WriteLine($"Type {type.Id}: {type.Description} ({type.TotalThickness:0.###}\")");
        }

        /// Command-line option values may not start with a digit, so "1" becomes T1.
        private static string[] TypeOptionNames(WallTypeLibrary library)
        {
            // The HashSet compares case-insensitively, and an underscore is appended until the
            // name is unique, e.g. ids "A" and "a" become "A" and "a_". The order is unchanged, so
            // list index equals type index.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return library.Types.Select(t =>
            {
                string name = CommandLineOption.IsValidOptionValueName(t.Id) ? t.Id : "T" + t.Id;
                while (!used.Add(name)) name += "_";
                return name;
            }).ToArray();
        }
    }
}
