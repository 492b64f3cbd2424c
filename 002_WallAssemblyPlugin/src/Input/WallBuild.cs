using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;
using WallAssembly.Plugin.Adapters;
using WallAssembly.Plugin.Output;

namespace WallAssembly.Plugin.Input;
 
/// <summary>
/// One wall, computed and hung on the curve it came from.
/// </summary>
public sealed class WallBuild
{
    public WallInput Input { get; private set; }
    public string Error { get; private set; } = "";
 
    public WallResult Wall { get; private set; }
 
    /// <summary>The regions' outlines, with their layer colours.</summary>
    public Curve[] Outlines { get; private set; } = System.Array.Empty<Curve>();
    public System.Drawing.Color[] Colors { get; private set; } = System.Array.Empty<System.Drawing.Color>();
 
    /// <summary>The symbol lines, the batt lines and the "beyond" outlines, each with
    /// its own colour.</summary>
    public List<(Curve Line, System.Drawing.Color Color)> StudLines { get; } = new();
 
    /// <summary>The two faces of the wall, each with the point its label sits on.</summary>
    public Curve SideAFace { get; private set; }
    public Curve SideBFace { get; private set; }
    public Point3d SideALabelPoint { get; private set; }
    public Point3d SideBLabelPoint { get; private set; }
 
    /// <summary>
    /// Returns a build in every case: a geometry failure leaves Wall null and fills Error, while
    /// any other exception passes through to the caller.
    /// </summary>
    public static WallBuild Try(WallType type, WallInput input, int side, WallOptions options, double tolerance)
    {
        var build = new WallBuild { Input = input };
 
        try
        {
            // Any WallGeometryException thrown from here to the label points is caught below, so
            // no partial outlines are ever published on the build.
            var wall = WallBuilder.Build(type, input.Path, side, options);
            var outlines = new List<Curve>();
            var colors = new List<System.Drawing.Color>();
 
            foreach (var region in wall.Regions)
            {
                // The colour is read once per region and shared by its outlines, batt lines and
                // stud symbols.
                WallAssembly.Core.Data.WallTypeLoader.TryParseColor(region.Layer.Color, out byte r, out byte g, out byte b);
 
                // A region without a hole has no inner loop; only the loops present are checked
                // and drawn.
                foreach (var loop in new[] { region.Outer, region.Inner })
                {
                    if (loop is null) continue;
 
                    var outline = input.Mapper.ToCurve(loop.Segments);
                    // One crossing loop aborts the whole wall, so Outlines and Colors are left
                    // empty.
                    if (SelfIntersects(outline, loop, input.Mapper, tolerance))
                        throw new WallGeometryException($"The \"{region.Layer.Name}\" layer would cross itself on this side; the curve bends too tightly here for this wall.");
 
                    // Outlines and Colors grow together, so index i of one always matches index i
                    // of the other.
                    outlines.Add(outline);
                    colors.Add(System.Drawing.Color.FromArgb(r, g, b));
                }
 
                foreach (var line in region.Batt)
                    build.StudLines.Add((new PolylineCurve(line.Select(input.Mapper.ToWorld)), System.Drawing.Color.FromArgb(r, g, b)));
 
                // The "beyond" outline is drawn in grey.
                if (region.Beyond is not null)
                    build.StudLines.Add((input.Mapper.ToCurve(region.Beyond.Segments), System.Drawing.Color.FromArgb(150, 150, 150)));
 
                // A symbol's geometry is built at the origin, then carried into place
                // by its placement transform.
                foreach (var stud in region.Studs)
                {
                    var placement = StudBlocks.Placement(stud, input.Mapper.Plane);
                    foreach (Curve glyph in StudBlocks.SymbolGeometry(stud.Width, stud.Depth, stud.Symbol))
                    {
                        glyph.Transform(placement);
                        build.StudLines.Add((glyph, System.Drawing.Color.FromArgb(r, g, b)));
                    }
                }
            }
 
            // Results are assigned only after every region passed, keeping the build all or
            // nothing.
            build.Wall = wall;
            build.Outlines = outlines.ToArray();
            build.Colors = colors.ToArray();
            build.SideAFace = input.Mapper.ToCurve(wall.SideAFace);
            build.SideBFace = input.Mapper.ToCurve(wall.SideBFace);
            // Labels sit at half the face's arc length, not at its parameter midpoint, so a face
            // with uneven parameterisation still gets a centred label.
            build.SideALabelPoint = build.SideAFace.PointAtNormalizedLength(0.5);
            build.SideBLabelPoint = build.SideBFace.PointAtNormalizedLength(0.5);
        }
        catch (WallGeometryException ex)
        {
            // Lines of the regions that passed before the failure are dropped too.
            build.StudLines.Clear();
            // Input numbers of zero or below leave the message unprefixed, e.g. 3 gives "Curve 3:
            // ...".
            build.Error = input.Number > 0 ? $"Curve {input.Number}: {ex.Message}" : ex.Message;
        }
 
        return build;
    }
 
    /// <summary>
    /// A region's outline must not cross itself. Crossings within 10 * tolerance of
    /// one of the loop's joints are taken as the outline touching at a joint and are
    /// ignored.
    /// </summary>
    private static bool SelfIntersects(Curve curve, Loop loop, PlaneMapper mapper, double tolerance)
    {
        // Rhino reports a closed outline's own seam and tangent touches as events too; the joint
        // test below filters those.
        var hits = Intersection.CurveSelf(curve, tolerance);
        if (hits is null || hits.Count == 0) return false;
 
        var joints = loop.Vertices.Select(mapper.ToWorld).ToList();
        // With a tolerance of 0.001 this accepts crossings up to 0.01 from a joint.
        var near = tolerance * 10.0;
        // An event counts as a real crossing only when neither of its two points lies near any
        // joint.
        return hits.Any(ev => !joints.Any(j => j.DistanceTo(ev.PointA) <= near || j.DistanceTo(ev.PointB) <= near));
    }
}
