/*
 * Tests loading, validating and editing wall-type JSON without a document. Each test writes
 * wall-types.json into its own temporary folder, because xUnit creates one instance per test and
 * Dispose deletes the folder. The editor tests open a file, change it through WallTypeEditor, then
 * save and reload it.
 */
using WallAssembly.Core.Data;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;
using WallAssembly.Core.Patterns;

namespace WallAssembly.Tests;

public sealed class WallTypesFileTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("wa-types-").FullName;

    private string Write(string text)
    {
        string path = Path.Combine(_folder, "wall-types.json");
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void BattPatternHasAHeaderAndOneLineFamilyPerTileSegment()
    {
        var lines = BattMotif.PatText().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("*WA-BATT,", lines[0]);
        Assert.Equal(BattMotif.Segments().Count, lines.Length - 1);
    }

    [Fact]
    public void ShippedDefaultsLoadAndEachBuildsAPlanWall()
    {
        var library = WallTypeLoader.LoadDefaults();
        Assert.Equal(new[] { "1", "2", "3" }, library.Types.Select(t => t.Id));
        var path = WallBuilderTests.Polyline(false, (0, 0), (120, 0));
        // Every shipped type builds one region per layer, and the default JSON written to a file
        // reloads with the same number of types.
        Assert.All(library.Types, t => Assert.Equal(t.Layers.Count, WallBuilder.Build(t, path, 1, new WallOptions()).Regions.Count));
        Assert.Equal(library.Types.Count, WallTypeLoader.LoadFile(Write(WallTypeLoader.ReadDefaultJson())).Types.Count);
    }

    [Fact]
    public void BrokenFilesListEveryProblem()
    {
        var json = Assert.Throws<WallTypeLoadException>(() => WallTypeLoader.LoadFile(Write("{\n  \"types\": [ }")));
        Assert.Contains("at line 2", json.Message);

        var problems = Assert.Throws<WallTypeLoadException>(() => WallTypeLoader.LoadFile(Write("""
            { "types": [
              { "id": "", "layers": [ { "name": "A", "thickness": 1, "color": "#000000" } ] },
              { "id": "2", "layers": [] },
              { "id": "2", "layers": [ { "name": "Gypsum board", "thickness": 0, "color": "#000000" }, { "name": "B", "thickness": 1, "color": "red" } ] } ] }
            """))).Message;
        // All problems are collected into one message, and a type with an empty ID is named by its
        // position, #1.
        Assert.Contains("Type #1 has no ID.", problems);
        Assert.Contains("Type 2: another type has the same ID.", problems);
        Assert.Contains("Type 2 has no layers.", problems);
        Assert.Contains("layer 1 \"Gypsum board\": the thickness must be above zero.", problems);
        Assert.Contains("the colour \"red\" is not #RRGGBB.", problems);

        // Hex digits parse in either case. Without the leading # the parse fails and the outputs
        // are left at zero.
        Assert.True(WallTypeLoader.TryParseColor("#7F7f00", out var r, out var g, out var b));
        Assert.Equal((127, 127, 0), (r, g, b));
        Assert.False(WallTypeLoader.TryParseColor("7F7F00", out r, out _, out _));
        Assert.Equal(0, r);
    }

    [Fact]
    public void EditorEditsAreSavedWithABackupAndReadBack()
    {
        string path = Write(WallTypeLoader.ReadDefaultJson());
        var editor = WallTypeEditor.Open(path);
        editor.AddType();
        editor.DuplicateType(0);
        var copy = editor.Library.Types[1];
        Assert.Equal("1-2", copy.Id);
        // The -1 appends the new layer at index 3. MoveLayer clamps the target, 5 to 3 and -9 to
        // 0, and returns where the layer ended up.
        editor.AddLayer(copy, -1);
        Assert.Equal(3, editor.MoveLayer(copy, 3, 5));
        Assert.Equal(0, editor.MoveLayer(copy, 3, -9));
        editor.SetHoldsStuds(copy.Layers[0], true);
        Assert.Equal(0.5, copy.Layers[0].Studs!.Depth);
        editor.SetPrimary(copy, 0, true);
        editor.SetPrimary(copy, 2, true);
        // Only one layer stays primary, so marking layer 2 clears layer 0.
        Assert.Equal(2, copy.PrimaryStudLayerIndex);
        editor.SetHoldsStuds(copy.Layers[2], false);
        Assert.False(copy.Layers[2].Primary);
        editor.DuplicateLayer(copy, 0);
        // The layers now run New layer, New layer, Gypsum board, Stud cavity and a fourth original
        // layer, which this deletes. The earlier SetHoldsStuds on index 2 left Stud cavity without
        // studs.
        editor.DeleteLayer(copy, 4);
        Assert.True(editor.IsDirty);
        Assert.Empty(editor.Validate());

        editor.Save();
        Assert.False(editor.IsDirty);
        Assert.Equal(WallTypeLoader.ReadDefaultJson(), File.ReadAllText(path + ".bak"));
        var reloaded = WallTypeLoader.LoadFile(path);
        Assert.Equal(new[] { "1", "1-2", "2", "3", "New" }, reloaded.Types.Select(t => t.Id));
        Assert.Equal(new[] { "New layer", "New layer", "Gypsum board", "Stud cavity" }, reloaded.Types[1].Layers.Select(l => l.Name));
        Assert.Null(reloaded.Types[1].Layers[3].Studs);
        // Type 1 still has its cavity, so the edits to the duplicate did not change the original.
        Assert.Equal(LayerCategory.Cavity, reloaded.Types[0].Layers[1].Category);
    }

    [Fact]
    public void SaveIsRefusedWhileInvalidAndOutsideChangesAreSeen()
    {
        string path = Write(WallTypeLoader.ReadDefaultJson());
        var editor = WallTypeEditor.Open(path);
        Assert.False(editor.HasChangedOnDisk());
        File.AppendAllText(path, " ");
        Assert.True(editor.HasChangedOnDisk());

        // A negative thickness fails validation, so Save throws before it writes anything,
        // including the backup.
        editor.Library.Types[0].Layers[0].Thickness = -1;
        Assert.Throws<WallTypeLoadException>(editor.Save);
        Assert.False(File.Exists(path + ".bak"));
    }

    [Fact]
    public void AddMissingTypesAddsOnlyTheTypesTheFileLacks()
    {
        var editor = WallTypeEditor.Open(Write(WallTypeLoader.ReadDefaultJson()));
        var defaults = WallTypeLoader.LoadDefaults();
        defaults.Types[2].Id = "x";
        editor.DeleteType(1);
        editor.Library.Types[0].Id = "one";
        editor.Library.Types[1].Id = "X";
        // IDs match without regard to case, so "X" covers "x", but "one" does not cover "1". The
        // call returns the IDs it added, and a second call finds none missing.
        Assert.Equal(new[] { "1", "2" }, editor.AddMissingTypes(defaults));
        Assert.Empty(editor.AddMissingTypes(defaults));
    }
}
