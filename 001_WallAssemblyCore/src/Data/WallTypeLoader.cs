using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using WallAssembly.Core.Model;

namespace WallAssembly.Core.Data;

/// <summary>
/// Reads and checks wall types files, and the default types shipped inside this assembly.
/// </summary>
public static class WallTypeLoader
{
    private const string DefaultResourceName = "WallAssembly.Core.Data.wall-types.json";

    private static readonly Regex ColorPattern = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// camelCase names and enum values; computed properties and absent studs or batt are not written.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IgnoreReadOnlyProperties = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The text of the shipped default types file.</summary>
    public static string ReadDefaultJson()
    {
        using var stream = typeof(WallTypeLoader).Assembly.GetManifestResourceStream(DefaultResourceName)
                           ?? throw new InvalidOperationException("The shipped wall types are missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static WallTypeLibrary LoadDefaults() => Parse(ReadDefaultJson(), "the shipped wall types");

    /// <summary>Reads and checks a types file; an IOException passes to the caller.</summary>
    public static WallTypeLibrary LoadFile(string path) => Parse(File.ReadAllText(path), path);

    /// <summary>True for <c>#RRGGBB</c>; anything else gives false and zeros.</summary>
    public static bool TryParseColor(string text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (text is null || !ColorPattern.IsMatch(text)) return false;
        r = Convert.ToByte(text.Substring(1, 2), 16);
        g = Convert.ToByte(text.Substring(3, 2), 16);
        b = Convert.ToByte(text.Substring(5, 2), 16);
        return true;
    }

    /// <summary>Parses a types file's text and throws with every problem found, naming the source.</summary>
    internal static WallTypeLibrary Parse(string text, string source)
    {
        WallTypeLibrary? library;
        try
        {
            library = JsonSerializer.Deserialize<WallTypeLibrary>(text, Json);
        }
        catch (JsonException ex)
        {
            throw Problems(source, new[] { $"Not valid JSON at line {ex.LineNumber + 1}: {ex.Message}" });
        }

        if (library is null) throw Problems(source, new[] { "The file holds no wall types." });
        var problems = Validate(library);
        if (problems.Count > 0) throw Problems(source, problems);
        return library;
    }

    /// <summary>Every problem of a library, one line each, naming the type and layer.</summary>
    internal static List<string> Validate(WallTypeLibrary library)
    {
        var problems = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < library.Types.Count; i++)
        {
            var type = library.Types[i];
            string name = string.IsNullOrWhiteSpace(type.Id) ? $"Type #{i + 1}" : $"Type {type.Id}";
            if (string.IsNullOrWhiteSpace(type.Id)) problems.Add($"{name} has no ID.");
            else if (!seen.Add(type.Id)) problems.Add($"{name}: another type has the same ID.");
            if (type.Layers.Count == 0) problems.Add($"{name} has no layers.");

            for (int j = 0; j < type.Layers.Count; j++)
            {
                var layer = type.Layers[j];
                string where = $"{name}, layer {j + 1} \"{layer.Name}\"";
                if (!(layer.Thickness > 0)) problems.Add($"{where}: the thickness must be above zero.");
                if (!TryParseColor(layer.Color, out _, out _, out _)) problems.Add($"{where}: the colour \"{layer.Color}\" is not #RRGGBB.");
            }
        }

        return problems;
    }

    private static WallTypeLoadException Problems(string source, IEnumerable<string> problems) =>
        new(new[] { $"Wall types file {source} cannot be used:" }.Concat(problems));
}
