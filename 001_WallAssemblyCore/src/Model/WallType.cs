using WallAssembly.Core.Geometry;

namespace WallAssembly.Core.Model;

public sealed class WallTypeLibrary
{
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Layer-name prefix for assembly layers.</summary>
    public string RootLayer { get; set; } = "A-WALL";

    public FaceSpec Faces { get; set; } = new();
    public List<WallType> Types { get; set; } = new();

    /// <summary>
    /// Lookup ignores case, and the first match wins when ids repeat.
    /// </summary>
    public WallType? Find(string id) => Types.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Overall-boundary face lines.</summary>
public sealed class FaceSpec
{
    public string Layer { get; set; } = "Faces";
    public string Color { get; set; } = "#000000";
    public double PrintWidth { get; set; } = 0.50;
    public bool Draw { get; set; } = true;
}

/// <summary>
/// A wall type: ordered layers, Side A first.
/// </summary>
public sealed class WallType
{
    public string Id { get; set; } = "";
    public string Description { get; set; } = "";
    public string SideA { get; set; } = "A";
    public string SideB { get; set; } = "B";
    public List<WallLayer> Layers { get; set; } = new();

    public double TotalThickness => Layers.Sum(l => l.Thickness);

    /// <summary>
    /// The layer marked Primary, else the first cavity layer with a stud spec; -1 if none.
    /// </summary>
    public int PrimaryStudLayerIndex
    {
        get
        {
            // An explicit Primary flag takes precedence over the stud-bearing cavity rule.
            int i = Layers.FindIndex(l => l.Primary);
            if (i >= 0) return i;
            return Layers.FindIndex(l => l.Studs != null && l.Category == LayerCategory.Cavity);
        }
    }
}

/// <summary>What a layer is: a face of the wall, or a cavity between faces.</summary>
public enum LayerCategory
{
    Face,
    Cavity,
}

/// <summary>
/// One layer of a wall type.
/// </summary>
public sealed class WallLayer
{
    public string Name { get; set; } = "";

    public double Thickness { get; set; }

    public string Layer { get; set; } = "";
    public HatchSpec Hatch { get; set; } = new();
    public string Color { get; set; } = "#000000";

    public double PrintWidth { get; set; } = 0.13;
    public LayerCategory Category { get; set; }
    public bool Boundary { get; set; } = true;

    /// <summary>Framing members of this layer, if any.</summary>
    public StudSpec? Studs { get; set; }

    public bool Primary { get; set; }

    /// <summary>Batt insulation trace, if any.</summary>
    public BattSpec? Batt { get; set; }
}

/// <summary>Hatch applied to a layer.</summary>
public sealed class HatchSpec
{
    public string Pattern { get; set; } = "";
    public double Scale { get; set; } = 1.0;
    public double Rotation { get; set; }
    public bool Fit { get; set; }

    /// <summary>True when no pattern is set or the pattern is "none".</summary>
    public bool IsNone => string.IsNullOrWhiteSpace(Pattern) || Pattern.Equals("none", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Batt insulation trace geometry.</summary>
public sealed class BattSpec
{
    /// <summary>Crest-to-crest, measured along the cavity.</summary>
    public double Period { get; set; } = 0.6;

    public double Amplitude { get; set; } = 0.9;

    public double Loop { get; set; } = 1.4;
}

/// <summary>
/// Framing members of a layer: size, spacing and section symbol.
/// </summary>
public sealed class StudSpec
{
    public const string SymbolX = "x";
    public const string SymbolDiagonal = "diagonal";
    public const string SymbolC = "c";
    public const string SymbolTrack = "u";

    /// <summary>
    /// SymbolTrack is left out here; SectionFraming substitutes it only for C-channel ends.
    /// </summary>
    public static readonly string[] Symbols = { SymbolX, SymbolDiagonal, SymbolC };

    /// <summary>Along-member dimension.</summary>
    public double Depth { get; set; }

    /// <summary>Across-member dimension.</summary>
    public double Width { get; set; } = 1.5;

    /// <summary>On-center spacing.</summary>
    public double Spacing { get; set; } = 16.0;

    /// <summary><see cref="SymbolX"/> unless the wall's member symbol differs.</summary>
    public string Symbol { get; set; } = SymbolX;

    /// <summary>
    /// Section-detail label, e.g. 2x4, 2x6.
    /// </summary>
    public string Size { get; set; } = "";
}
