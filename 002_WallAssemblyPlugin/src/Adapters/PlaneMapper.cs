using Rhino.Geometry;
using WallAssembly.Core.Geometry;

namespace WallAssembly.Plugin.Adapters;

/// <summary>
/// The boundary between the world and the wall geometry: turns Rhino points and
/// curves into plane coordinates, and back.
/// </summary>
public sealed class PlaneMapper
{
    public Rhino.Geometry.Plane Plane { get; }

    public PlaneMapper(Rhino.Geometry.Plane plane) => Plane = plane;

    public Vec2 ToPlane(Point3d point)
    {
        // The point is projected onto the plane, so any height off it is dropped; TryCreate has
        // already required the curve to lie in the plane.
        Plane.ClosestParameter(point, out double u, out double v);
        return new Vec2(u, v);
    }

    public Point3d ToWorld(Vec2 p) => Plane.PointAt(p.X, p.Y);

    public Curve ToCurve(IEnumerable<Segment2> segments) => BuildCurve(segments, ToWorld);

    /// <summary>
    /// The same segments in the plane's local coordinates (X and Y only, Z zero).
    /// </summary>
    public static Curve ToLocalCurve(IEnumerable<Segment2> segments)
        => BuildCurve(segments, p => new Point3d(p.X, p.Y, 0.0));
 
    /// <summary>
    /// Segments that are all lines come back as a PolylineCurve; anything else as a
    /// PolyCurve of arcs and lines, or as its only segment when there is just one.
    /// </summary>
    private static Curve BuildCurve(IEnumerable<Segment2> segments, Func<Vec2, Point3d> map)
    {
        var list = segments.ToList();
        // An empty list passes this test and then fails on list[0], so callers must pass at least
        // one segment.
        if (list.All(s => s is LineSeg))
        {
            // A polyline needs the first start plus every end; welded segments make each start
            // equal the previous end.
            var pts = new List<Point3d> { map(list[0].Start) };
            pts.AddRange(list.Select(s => map(s.End)));
            return new PolylineCurve(pts);
        }

        var poly = new PolyCurve();
        foreach (var seg in list)
        {
            if (seg is ArcSeg arc)
                poly.Append(new Arc(map(arc.Start), map(arc.MidPoint), map(arc.End)));
            else
                poly.Append(new Line(map(seg.Start), map(seg.End)));
        }
        // A single segment comes back as its own curve rather than a one-piece PolyCurve.
        return poly.SegmentCount == 1 ? poly.SegmentCurve(0)!.DuplicateCurve() : poly;
    }
 
    /// <summary>
    /// Reads a flat Rhino curve as a wall path: a line, a polyline, or anything Rhino
    /// can convert to arcs and lines.
    /// </summary>
    public static bool TryCreate(Curve curve, Rhino.Geometry.Plane cplane, double tolerance, double angleTolerance,
        out PlaneMapper? mapper, out WallPath? path, out string error)
    {
        mapper = null;
        path = null;
        error = "";
 
        // The plane's origin moves to the curve's start; its orientation stays the
        // construction plane's.
        var plane = cplane;
        // Plane is a struct, so this changes only the local copy, not the caller's construction
        // plane.
        plane.Origin = curve.PointAtStart;
 
        // The check uses the moved plane, so the curve must lie in the plane through its own start
        // point, not merely be parallel to the construction plane.
        if (!curve.IsInPlane(plane, tolerance))
        {
            error = "The curve must be flat and parallel to the active construction plane.";
            return false;
        }

        mapper = new PlaneMapper(plane);

        var segments = new List<Segment2>();
        bool closed = curve.IsClosed;

        // Linear is tested before polyline so a straight polyline with many collinear points
        // becomes a single segment.
        if (curve.IsLinear(tolerance))
        {
            segments.Add(new LineSeg(mapper.ToPlane(curve.PointAtStart), mapper.ToPlane(curve.PointAtEnd)));
        }
        else if (curve.TryGetPolyline(out var poly))
        {
            var pts = poly.Select(mapper.ToPlane).ToList();
            // A closed polyline repeats its first point at the end, so this loop also yields the
            // closing segment.
            for (int i = 0; i < pts.Count - 1; i++)
                segments.Add(new LineSeg(pts[i], pts[i + 1]));
        }
        else
        {
            // Zero minimum and maximum lengths leave segment lengths unconstrained.
            var arcsLines = curve.ToArcsAndLines(tolerance, angleTolerance, 0.0, 0.0);
            if (arcsLines is null)
            {
                error = "Could not convert the curve to arcs and lines. Try Rebuild or SimplifyCrv first.";
                return false;
            }
 
            // An error from any piece stops the whole read; segments added before it are discarded
            // along with the path.
            foreach (var piece in arcsLines.Explode())
            {
                if (!AddPiece(piece, mapper, tolerance, segments, out error)) return false;
            }
        }
 
        Weld(segments, closed);
 
        try
        {
            path = new WallPath(segments, closed, tolerance);
        }
        catch (WallGeometryException ex)
        {
            error = ex.Message;
            return false;
        }
 
        return true;
    }
 
    private static bool AddPiece(Curve piece, PlaneMapper mapper, double tolerance, List<Segment2> segments, out string error)
    {
        error = "";
 
        if (piece.IsLinear(tolerance))
        {
            segments.Add(new LineSeg(mapper.ToPlane(piece.PointAtStart), mapper.ToPlane(piece.PointAtEnd)));
            return true;
        }
 
        if (!piece.TryGetArc(out var arc, tolerance))
        {
            error = "Part of the curve could not be read as an arc or line.";
            return false;
        }
 
        var dom = piece.Domain;
        Point3d At(double f) => piece.PointAt(dom.ParameterAt(f));
 
        if (arc.IsCircle)
        {
            // A full circle splits into two halves, each through its own quarter point.
            segments.Add(ArcSeg.FromThreePoints(mapper.ToPlane(At(0.0)), mapper.ToPlane(At(0.25)), mapper.ToPlane(At(0.5)), 1e-09));
            segments.Add(ArcSeg.FromThreePoints(mapper.ToPlane(At(0.5)), mapper.ToPlane(At(0.75)), mapper.ToPlane(At(1.0)), 1e-09));
        }
        else
        {
            segments.Add(ArcSeg.FromThreePoints(
                mapper.ToPlane(piece.PointAtStart), mapper.ToPlane(piece.PointAt(dom.Mid)), mapper.ToPlane(piece.PointAtEnd), 1e-09));
        }
 
        return true;
    }
 
    /// <summary>
    /// Makes each segment start exactly where the previous one ends, and a closed
    /// path end exactly on its first point. An arc is rebuilt through its middle
    /// point to the new end.
    /// </summary>
    private static void Weld(List<Segment2> segments, bool closed)
    {
        // Each start is snapped to the previous end, removing tolerance gaps left by conversion;
        // the order matters because each fix feeds the next.
        for (int i = 1; i < segments.Count; i++)
            segments[i] = WithStart(segments[i], segments[i - 1].End);

        // A single closed segment is left as is; only longer closed paths get their last end
        // snapped onto the first start.
        if (closed && segments.Count > 1)
            segments[segments.Count - 1] = WithEnd(segments[segments.Count - 1], segments[0].Start);
    }

    private static Segment2 WithStart(Segment2 s, Vec2 start) => s is ArcSeg arc
        ? ArcSeg.FromThreePoints(start, arc.MidPoint, arc.End, 1e-09)
        : new LineSeg(start, s.End);

    private static Segment2 WithEnd(Segment2 s, Vec2 end) => s is ArcSeg arc
        ? ArcSeg.FromThreePoints(arc.Start, arc.MidPoint, end, 1e-09)
        : new LineSeg(s.Start, end);
}
