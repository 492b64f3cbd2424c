using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;

namespace WallAssembly.Plugin.Output;

/// <summary>
/// One Rhino block per stud size, placed once per stud per wall.
///
/// A block rather than bare curves: a long stud run becomes many curves along a wall,
/// and as a block it is a single definition with many cheap references. Definitions are
/// keyed by size and symbol, so no symbol is drawn with another's shape.
/// </summary>
public sealed class StudBlocks
{
    private readonly RhinoDoc _doc;
    private readonly Dictionary<string, int> _cache = new();

    public StudBlocks(RhinoDoc doc) => _doc = doc;

    /// <summary>The block name for a stud size and symbol.</summary>
    public static string BlockName(StudSpec spec, string? symbol = null)
    {
        // Characters other than letters, digits, '.' and '-' become '_', so "2x4 (nom)" gives
        // "WA_2x4__nom_"; without a size the name is built from width and depth, e.g. "89x38".
        var size = new string((string.IsNullOrWhiteSpace(spec.Size) ? $"{spec.Width}x{spec.Depth}" : spec.Size)
            .Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '_').ToArray());
        // Every symbol but the X gets its own suffix ("u" gives "_track"), so a track, a C stud
        // and a diagonal stud never share a definition with an X stud of the same size.
        return $"WA_{size}{(symbol is null or StudSpec.SymbolX ? "" : symbol == StudSpec.SymbolTrack ? "_track" : "_" + symbol)}";
    }

    /// <summary>
    /// Index of the block definition for a stud size and symbol, created on first use.
    /// </summary>
    public int Definition(StudSpec spec, StudSymbol symbol)
    {
        var name = BlockName(spec, symbol.Symbol);
        // The cache is keyed by block name alone, so symbols that give the same name reuse the
        // first definition built, whatever their width or depth.
        if (_cache.TryGetValue(name, out var cached)) return cached;

        var existing = _doc.InstanceDefinitions.Find(name);
        // A definition already in the document under this name is reused as is, even if its
        // geometry differs from what would be built here.
        if (existing is not null && !existing.IsDeleted)
        {
            _cache[name] = existing.Index;
            return existing.Index;
        }

        var geometry = SymbolGeometry(symbol.Width, symbol.Depth, symbol.Symbol);
        // One attribute set per curve, since the definition takes the two lists pairwise.
        var attributes = geometry.Select(_ => ByParentAttributes()).ToList();

        var index = _doc.InstanceDefinitions.Add(name, "WallAssembly " + spec.Size + " symbol",
            Point3d.Origin, geometry, attributes);
        _cache[name] = index;
        return index;
    }

    /// <summary>Plan geometry of one symbol, local to its centre. "u" is a track, "c" a rectangle with one side cut back; everything else is a stud in an X plan.</summary>
    public static List<GeometryBase> SymbolGeometry(double width, double depth, string symbol)
    {
        // Half sizes keep the symbol centred on the origin, so the placement transform only needs
        // the stud centre and angle.
        var hw = width / 2;
        var hd = depth / 2;

        if (symbol == StudSpec.SymbolTrack)
        {
            return new List<GeometryBase>
            {
                new PolylineCurve(new[]
                {
                    new Point3d(hw, hd, 0), new Point3d(-hw, hd, 0),
                    new Point3d(-hw, -hd, 0), new Point3d(hw, -hd, 0)
                })                                                    // three sides of the rectangle, open on +x
            };
        }
        if (symbol == StudSpec.SymbolC)
        {
            // The +x side is left open between two short returns.
            var taper = width * 0.2;
            return new List<GeometryBase>
            {
                new PolylineCurve(new[]
                {
                    new Point3d(hw, hd - taper, 0), new Point3d(hw, hd, 0),
                    new Point3d(-hw, hd, 0), new Point3d(-hw, -hd, 0),
                    new Point3d(hw, -hd, 0), new Point3d(hw, -hd + taper, 0)
                })
            };
        }

        var a = new Point3d(-hw, -hd, 0);
        var b = new Point3d(hw, -hd, 0);
        var c = new Point3d(hw, hd, 0);
        var d = new Point3d(-hw, hd, 0);
        var outline = new List<GeometryBase>
        {
            new PolylineCurve(new[] { a, b, c, d, a }),           // the outline
            new LineCurve(a, c)                                    // the X: one diagonal…
        };
        // "diagonal" keeps just the a–c line; every other symbol draws the full X.
        if (symbol != StudSpec.SymbolDiagonal) outline.Add(new LineCurve(b, d)); // …and its mate
        return outline;
    }

    /// <summary>World placement for one symbol: stud position and angle along the wall, wall plane below.</summary>
    public static Transform Placement(StudSymbol symbol, Plane wallPlane) =>
        Transform.PlaneToPlane(Plane.WorldXY, wallPlane)
        * Transform.Translation(symbol.Center.X, symbol.Center.Y, 0)
        * Transform.Rotation(symbol.Angle, Vector3d.ZAxis, Point3d.Origin);

    private ObjectAttributes ByParentAttributes()
    {
        // Block geometry takes its colour, plot colour, weight and linetype from the instance that places it.
        var layer = _doc.Layers.FindByFullPath("Default", -1);
        return new ObjectAttributes
        {
            LayerIndex = layer >= 0 ? layer : _doc.Layers.CurrentLayerIndex,
            ColorSource = ObjectColorSource.ColorFromParent,
            PlotColorSource = ObjectPlotColorSource.PlotColorFromParent,
            PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromParent,
            LinetypeSource = ObjectLinetypeSource.LinetypeFromParent
        };
    }
}
