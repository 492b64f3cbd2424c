using System.Text.Json;
using WallAssembly.Core.Model;

namespace WallAssembly.Core.Data;

/// <summary>
/// One wall types file open for editing; every change marks it dirty until it is saved.
/// </summary>
public sealed class WallTypeEditor
{
    private string _diskText;

    private WallTypeEditor(string path, string text, WallTypeLibrary library)
    {
        Path = path;
        _diskText = text;
        Library = library;
    }

    public WallTypeLibrary Library { get; }

    public string Path { get; }

    public bool IsDirty { get; private set; }

    public static WallTypeEditor Open(string path)
    {
        string text = File.ReadAllText(path);
        return new WallTypeEditor(path, text, WallTypeLoader.Parse(text, path));
    }

    public void MarkChanged() => IsDirty = true;

    public List<string> Validate() => WallTypeLoader.Validate(Library);

    public void AddType()
    {
        Library.Types.Add(new WallType { Id = UniqueId("New"), Description = "New wall type", Layers = { NewLayer() } });
        MarkChanged();
    }

    /// <summary>Inserts a deep copy right after the original, under an ID made from the original's.</summary>
    public void DuplicateType(int i)
    {
        var copy = Copy(Library.Types[i]);
        copy.Id = UniqueId(copy.Id);
        Library.Types.Insert(i + 1, copy);
        MarkChanged();
    }

    public void DeleteType(int i)
    {
        Library.Types.RemoveAt(i);
        MarkChanged();
    }

    /// <summary>Inserts a new layer after row i, or at the end when i is below zero.</summary>
    public void AddLayer(WallType t, int i)
    {
        t.Layers.Insert(i < 0 ? t.Layers.Count : i + 1, NewLayer());
        MarkChanged();
    }

    public void DuplicateLayer(WallType t, int i)
    {
        t.Layers.Insert(i + 1, Copy(t.Layers[i]));
        MarkChanged();
    }

    public void DeleteLayer(WallType t, int i)
    {
        t.Layers.RemoveAt(i);
        MarkChanged();
    }

    /// <summary>Moves a layer by delta rows, kept within the list, and returns its new index.</summary>
    public int MoveLayer(WallType t, int i, int delta)
    {
        int to = Math.Clamp(i + delta, 0, t.Layers.Count - 1);
        var layer = t.Layers[i];
        t.Layers.RemoveAt(i);
        t.Layers.Insert(to, layer);
        MarkChanged();
        return to;
    }

    /// <summary>On makes layer i the type's only main stud row; off clears its flag.</summary>
    public void SetPrimary(WallType t, int i, bool on)
    {
        if (on) t.Layers.ForEach(l => l.Primary = false);
        t.Layers[i].Primary = on;
        MarkChanged();
    }

    /// <summary>Gives the layer studs as deep as the layer, or takes them away with its main stud row flag.</summary>
    public void SetHoldsStuds(WallLayer layer, bool holds)
    {
        if (holds)
        {
            layer.Studs ??= new StudSpec { Depth = layer.Thickness };
        }
        else
        {
            layer.Studs = null;
            layer.Primary = false;
        }

        MarkChanged();
    }

    /// <summary>Appends the defaults' types whose ID the file lacks, and returns their IDs.</summary>
    public List<string> AddMissingTypes(WallTypeLibrary defaults)
    {
        var missing = defaults.Types.Where(t => Library.Find(t.Id) is null).ToList();
        foreach (var type in missing) Library.Types.Add(Copy(type));
        if (missing.Count > 0) MarkChanged();
        return missing.Select(t => t.Id).ToList();
    }

    /// <summary>True when the file's content differs from what was last read or saved.</summary>
    public bool HasChangedOnDisk() => File.Exists(Path) && File.ReadAllText(Path) != _diskText;

    /// <summary>Writes the library, keeping the previous file as .bak; refused while it has problems.</summary>
    public void Save()
    {
        var problems = Validate();
        if (problems.Count > 0) throw new WallTypeLoadException(problems);

        string text = JsonSerializer.Serialize(Library, WallTypeLoader.Json);
        if (File.Exists(Path)) File.Copy(Path, Path + ".bak", overwrite: true);
        File.WriteAllText(Path, text);
        _diskText = text;
        IsDirty = false;
    }

    private static WallLayer NewLayer() => new() { Name = "New layer", Layer = "New layer", Thickness = 0.5 };

    private static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, WallTypeLoader.Json), WallTypeLoader.Json)!;

    private string UniqueId(string stem)
    {
        string id = stem;
        for (int n = 2; Library.Find(id) is not null; n++) id = $"{stem}-{n}";
        return id;
    }
}
