using Rhino;
using Rhino.DocObjects;

namespace WallAssembly.Plugin.Output;

/// <summary>
/// Turns a pattern name into an index in the Rhino document's hatch-pattern table,
/// adding the pattern the first time it is needed.
///
/// Order of lookup: the document's own table (so patterns already in the drawing win),
/// then the active .pat file, then the patterns shipped with this plugin,
/// then Rhino's built-in names.
/// </summary>
public sealed class HatchPatternResolver
{
    private readonly RhinoDoc _doc;
    private readonly string _patFile;
    private readonly Dictionary<string, int> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);

    private HatchPattern[]? _filePatterns;
    private static HatchPattern[]? _shippedPatterns;

    public HatchPatternResolver(RhinoDoc doc, string patFile)
    {
        _doc = doc;
        _patFile = patFile;
    }

    /// <summary>Index of the named pattern in the document table, or -1 if it cannot be found.</summary>
    public int Resolve(string name)
    {
        // Misses are cached as -1 too, so a missing name is searched for, and warned about, only
        // once per resolver.
        if (_cache.TryGetValue(name, out var cached)) return cached;

        var index = -1;
        var existing = _doc.HatchPatterns.FindName(name);
        // A deleted table entry can still be found by name, so it is passed over and the pattern
        // is added again from the other sources.
        if (existing is not null && !existing.IsDeleted)
        {
            index = existing.Index;
        }
        else
        {
            var pattern = FromFile(name) ?? FromShipped(name) ?? BuiltIn(name);
            // The pattern is added to the document only when it is not already there; later calls
            // for the same name get the cached index.
            if (pattern is not null) index = _doc.HatchPatterns.Add(pattern);
        }

        // HashSet.Add returns false for a name already warned about, so each missing pattern is
        // reported once, not once per wall.
        if (index < 0 && _warned.Add(name))
            RhinoApp.WriteLine($"WallAssembly: hatch pattern \"{name}\" not found; drawing that layer without a hatch.");

        _cache[name] = index;
        return index;
    }

    private HatchPattern? FromFile(string name)
    {
        // The .pat file is read at most once per resolver; a missing or unreadable file leaves an
        // empty list, and that empty list is not reread later.
        _filePatterns ??= LoadPatternFile(_patFile);
        return _filePatterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static HatchPattern? FromShipped(string name)
    {
        // Static, so the shipped patterns are unpacked and read once for every resolver in the
        // session.
        _shippedPatterns ??= LoadShipped();
        return _shippedPatterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private static HatchPattern[] LoadPatternFile(string path)
    {
        if (!File.Exists(path)) return Array.Empty<HatchPattern>();
        try
        {
            // ReadFromFile may return null, which is treated the same as a file with no patterns.
            return HatchPattern.ReadFromFile(path, true) ?? Array.Empty<HatchPattern>();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"WallAssembly: could not read {path}: {ex.Message}");
            return Array.Empty<HatchPattern>();
        }
    }

    private static HatchPattern[] LoadShipped()
    {
        // The .pat file is embedded as a resource, but ReadFromFile takes a path, so it is
        // written to a temp file once per session when first needed.
        try
        {
            using var stream = typeof(HatchPatternResolver).Assembly.GetManifestResourceStream("WallAssembly.Plugin.WallAssembly.pat");
            if (stream is null) return Array.Empty<HatchPattern>();

            // A fixed name in the temp folder, overwritten each time this runs.
            var path = Path.Combine(Path.GetTempPath(), "WallAssembly-shipped.pat");
            using (var file = File.Create(path)) stream.CopyTo(file);
            return HatchPattern.ReadFromFile(path, true) ?? Array.Empty<HatchPattern>();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"WallAssembly: could not read the shipped hatch patterns: {ex.Message}");
            return Array.Empty<HatchPattern>();
        }
    }

    /// <summary>
    /// Compares lower-cased, so it matches names in any case like the caches do.
    /// </summary>
    private static HatchPattern? BuiltIn(string name) => name.ToLowerInvariant() switch
    {
        "solid" => HatchPattern.Defaults.Solid,
        "hatch1" => HatchPattern.Defaults.Hatch1,
        "hatch2" => HatchPattern.Defaults.Hatch2,
        "hatch3" => HatchPattern.Defaults.Hatch3,
        "dash" => HatchPattern.Defaults.Dash,
        "grid" => HatchPattern.Defaults.Grid,
        "grid60" => HatchPattern.Defaults.Grid60,
        "plus" => HatchPattern.Defaults.Plus,
        "squares" => HatchPattern.Defaults.Squares,
        _ => null
    };
}
