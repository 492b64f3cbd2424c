using System.Collections.Generic;
using System.Linq;

namespace WallAssembly.Core.Geometry;

/// <summary>A connected stretch of a wall's centerline between its sharp joints, where members are laid out.</summary>
internal sealed class WallRun
{
    private readonly List<Segment2> _segments;

    private WallRun(List<Segment2> segments, double start, double endTrim, bool isLoop)
    {
        _segments = segments;
        Length = segments.Sum(s => s.Length);
        Start = start;
        // End is measured from the run's start, so a trim at the far end moves it back from the
        // full length.
        End = Length - endTrim;
        IsLoop = isLoop;
    }

    /// <summary>The run's length, along the centerline.</summary>
    public double Length { get; }

    /// <summary>The distance along the run where studs may begin, with each end set back past the miter that closes it.</summary>
    public double Start { get; }

    /// <summary>The distance along the run where studs may stop.</summary>
    public double End { get; }

    /// <summary>True when the run is the whole of a closed wall.</summary>
    public bool IsLoop { get; }

    /// <summary>Splits the wall's offset centerline at its sharp joints.</summary>
    public static List<WallRun> Split(WallPath path, double centerOffset, double trimDepth, double angleTolerance)
    {
        // Runs follow the offset centerline, while joint smoothness and turn angles are read from
        // the original path.
        var centerline = path.Offset(centerOffset);
        int n = path.SegmentCount;

        // Runs break at every joint that is not smooth (an open wall's start is no joint).
        var breaks = Enumerable.Range(0, n)
            .Where(k => (path.Closed || k > 0) && !path.IsSmoothJoint(k, angleTolerance))
            .ToList();

        // A closed wall with no sharp joint is a single loop of studs.
        if (path.Closed && breaks.Count == 0)
        {
            // The loop keeps all segments in their own order and has no trim at either end.
            return new List<WallRun> { new WallRun(centerline.ToList(), 0, 0, isLoop: true) };
        }

        // The pieces, as segment-index ranges (half-open, over one traversal of the ring).
        var pieces = new List<(int From, int To, bool TrimStart, bool TrimEnd)>();
        if (path.Closed)
        {
            for (int i = 0; i < breaks.Count; i++)
            {
                int from = breaks[i];
                int to = breaks[(i + 1) % breaks.Count];
                // The last piece of a ring wraps past the end, so its end index is lifted by n and
                // read modulo n below.
                pieces.Add((from, to <= from ? to + n : to, true, true));
            }
        }
        else
        {
            var bounds = new List<int> { 0 };
            bounds.AddRange(breaks);
            bounds.Add(n);
            for (int i = 0; i < bounds.Count - 1; i++)
            {
                // An open wall's first piece has no trim at its start and its last piece none at
                // its end.
                pieces.Add((bounds[i], bounds[i + 1], i > 0, i < bounds.Count - 2));
            }
        }

        var runs = new List<WallRun>();
        foreach (var (from, to, trimStart, trimEnd) in pieces)
        {
            var segments = Enumerable.Range(from, to - from)
                .Select(i => centerline[i % n])
                .ToList();
            double start = trimStart ? TrimAt(from % n) : 0;
            double endTrim = trimEnd ? TrimAt(to % n) : 0;
            runs.Add(new WallRun(segments, start, endTrim, isLoop: false));
        }

        return runs;

        // A run end at a joint is set back by the miter there: half the depth times the tangent of half the turn.
        double TrimAt(int joint) =>
            (trimDepth / 2) * System.Math.Tan(System.Math.Abs(path.TurnAngle(joint)) / 2);
    }

    /// <summary>The stations where members stand along the run.</summary>
    public List<double> MemberStations(double width, double spacing)
    {
        var stations = new List<double>();
        if (IsLoop)
        {
            // A closed loop has no ends, so the members are spread evenly around it.
            int count = System.Math.Max(1, (int)System.Math.Ceiling(Length / spacing - 1e-9));
            for (int i = 0; i < count; i++)
            {
                stations.Add(Length * i / count);
            }

            return stations;
        }

        // A run shorter than one member's width gets no members.
        if (End - Start < width - 1e-9)
        {
            return stations;
        }

        double first = Start + (width / 2), last = End - (width / 2);
        stations.Add(first);
        // Interior members stop a width short of the last one, so they never overlap it.
        for (double s = first + spacing; s <= last - width + 1e-9; s += spacing)
        {
            stations.Add(s);
        }

        // The closing member is added only when it clears the first; a run exactly one width long
        // gets a single member.
        if (last - first >= width - 1e-9)
        {
            stations.Add(last);
        }

        return stations;
    }

    /// <summary>The point at a station, and the unit tangent to the run there.</summary>
    public (Vec2 Point, Vec2 Tangent) Frame(double station)
    {
        // A loop's station wraps round in both directions; an open run's station is clamped to its
        // ends.
        double s = IsLoop
            ? ((station % Length) + Length) % Length
            : System.Math.Max(0, System.Math.Min(Length, station));

        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            // Overshoot past the last segment, from rounding, is taken up by that segment.
            if (s <= segment.Length || i == _segments.Count - 1)
            {
                double t = segment.Length > 0 ? System.Math.Min(1, s / segment.Length) : 0;

                // An arc's tangent turns through its sweep; a chord's is the same at every point.
                Vec2 tangent = segment is ArcSeg arc
                    ? arc.StartTangent.Rotate(arc.Sweep * t)
                    : segment.StartTangent;

                return (segment.PointAt(t), tangent);
            }

            s -= segment.Length;
        }

        throw new System.InvalidOperationException("Empty run.");
    }
}

/// <summary>
/// Studs at a fixed spacing along each run of a wall, centered on the offset centerline they follow.
/// </summary>
public static class StudLayout
{
    public static List<StudSymbol> Layout(WallPath path, double centerOffset, double width, double depth, double spacing,
        string symbol, double angleTolerance)
    {
        var studs = new List<StudSymbol>();
        // A zero or negative size or spacing gives no studs rather than an endless or empty
        // layout.
        if (width <= 0 || depth <= 0 || spacing <= 0)
        {
            return studs;
        }

        foreach (var run in WallRun.Split(path, centerOffset, depth, angleTolerance))
        {
            foreach (double station in run.MemberStations(width, spacing))
            {
                var (point, tangent) = run.Frame(station);
                studs.Add(new StudSymbol(point, tangent, width, depth, symbol));
            }
        }

        return studs;
    }
}
