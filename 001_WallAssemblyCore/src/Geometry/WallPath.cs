namespace WallAssembly.Core.Geometry;

/// <summary>
/// A wall's centerline: segments chained end-to-start, open or closed.
/// </summary>
public sealed class WallPath
{
    private readonly double _tolerance;

    /// <summary>
    /// The segments must already chain end-to-start; an empty path or a segment shorter than the
    /// tolerance is refused.
    /// </summary>
    public WallPath(List<Segment2> segments, bool closed, double tolerance)
    {
        if (segments.Count == 0)
            throw new WallGeometryException("The curve has no segments to build a wall on.");
        if (segments.Any(s => s.Length < tolerance))
            throw new WallGeometryException($"The curve has a segment shorter than the tolerance ({tolerance}); remove it or join the curve again.");

        Segments = segments;
        Closed = closed;
        _tolerance = tolerance;
    }

    public IReadOnlyList<Segment2> Segments { get; }

    public int SegmentCount => Segments.Count;

    public bool Closed { get; }

    /// <summary>
    /// The signed turn in radians from segment joint-1's end to segment joint's start; joint 0 of
    /// a closed path joins the last segment to the first, and an open path has no joint 0.
    /// </summary>
    public double TurnAngle(int joint)
    {
        if (joint == 0 && !Closed) return 0;
        int n = SegmentCount;
        var from = Segments[(joint - 1 + n) % n].EndTangent;
        var to = Segments[joint % n].StartTangent;
        return Math.Atan2(Vec2.Cross(from, to), Vec2.Dot(from, to));
    }

    public bool IsSmoothJoint(int joint, double angleTolerance) => Math.Abs(TurnAngle(joint)) <= angleTolerance;

    /// <summary>
    /// The path offset to its left by the distance (negative offsets to the right), one segment for
    /// each of the path's, chained end-to-start. Sharp joints are mitred where the offset carriers
    /// cross nearest the joint; a joint whose two offset ends already meet within the tolerance
    /// keeps the offset joint point.
    /// </summary>
    public IReadOnlyList<Segment2> Offset(double distance)
    {
        int n = SegmentCount;
        var carriers = new Carrier[n];
        var starts = new Vec2[n];
        var ends = new Vec2[n];
        for (int i = 0; i < n; i++)
        {
            var segment = Segments[i];
            if (segment is ArcSeg arc)
            {
                // Offsetting left shrinks a counter-clockwise arc and grows a clockwise one.
                double radius = arc.Radius - (distance * Math.Sign(arc.Sweep));
                if (radius <= _tolerance)
                    throw new WallGeometryException($"The curve bends too tightly for this wall: an arc of radius {arc.Radius:0.###} cannot be offset {Math.Abs(distance):0.###} to this side.");
                carriers[i] = new CircleCarrier(arc.Center, radius, arc.IsCounterClockwise);
                starts[i] = arc.Center + ((arc.Start - arc.Center).Unit() * radius);
                ends[i] = arc.Center + ((arc.End - arc.Center).Unit() * radius);
            }
            else
            {
                var shift = segment.StartTangent.Left * distance;
                carriers[i] = new LineCarrier(segment.Start + shift, segment.StartTangent);
                starts[i] = segment.Start + shift;
                ends[i] = segment.End + shift;
            }
        }

        for (int joint = Closed ? 0 : 1; joint < n; joint++)
        {
            int before = (joint - 1 + n) % n;
            Vec2 point;
            if (ends[before].DistanceTo(starts[joint]) <= _tolerance)
            {
                point = Vec2.Lerp(ends[before], starts[joint], 0.5);
            }
            else
            {
                var corner = Segments[joint].Start;
                var crossings = carriers[before].Intersect(carriers[joint]).ToList();
                if (crossings.Count == 0)
                    throw new WallGeometryException("The curve bends too tightly for this wall: the offset edges at a corner do not meet. Try the other side or a larger radius.");
                point = crossings.MinBy(c => c.DistanceTo(corner));
            }

            ends[before] = point;
            starts[joint] = point;
        }

        var result = new List<Segment2>(n);
        for (int i = 0; i < n; i++)
        {
            result.Add(carriers[i] is CircleCarrier circle
                ? new ArcSeg(starts[i], circle.TangentAt(starts[i]), ends[i])
                : new LineSeg(starts[i], ends[i]));
        }

        return result;
    }

    /// <summary>Positive where the point lies on the path's left, negative on its right, judged at the path's nearest point.</summary>
    public double SideOf(Vec2 point)
    {
        double best = double.MaxValue, side = 0;
        foreach (var segment in Segments)
        {
            var (nearest, tangent) = Nearest(segment, point);
            double distance = nearest.DistanceTo(point);
            if (distance < best)
            {
                best = distance;
                side = Vec2.Cross(tangent, point - nearest);
            }
        }

        return side;
    }

    /// <summary>The segment's point nearest to the given point, with the tangent there.</summary>
    private static (Vec2 Point, Vec2 Tangent) Nearest(Segment2 segment, Vec2 point)
    {
        if (segment is ArcSeg arc)
        {
            // The radial projection counts when it falls within the sweep; else the nearer end.
            double turn = (point - arc.Center).Angle - (arc.Start - arc.Center).Angle;
            double t = (((turn * Math.Sign(arc.Sweep)) % (2 * Math.PI)) + (2 * Math.PI)) % (2 * Math.PI) / Math.Abs(arc.Sweep);
            if (t <= 1) return (arc.PointAt(t), arc.StartTangent.Rotate(arc.Sweep * t));
            return point.DistanceTo(arc.Start) <= point.DistanceTo(arc.End)
                ? (arc.Start, arc.StartTangent)
                : (arc.End, arc.EndTangent);
        }

        var along = segment.End - segment.Start;
        double s = Math.Clamp(Vec2.Dot(point - segment.Start, along) / Vec2.Dot(along, along), 0, 1);
        return (Vec2.Lerp(segment.Start, segment.End, s), segment.StartTangent);
    }
}
