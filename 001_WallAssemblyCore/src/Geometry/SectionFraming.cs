using System;
using System.Collections.Generic;
using System.Linq;
using WallAssembly.Core.Model;

namespace WallAssembly.Core.Geometry;

/// <summary>The section framing cut's members and its trimmed outline.</summary>
public sealed class SectionFramingResult
{
    /// <summary>
    /// The outline of the framed span, offset DEPTH/2 to either side of the centerline.
    /// </summary>
    public Loop? Beyond { get; set; }

    public List<StudSymbol> Members { get; } = new();
}

/// <summary>
/// Section framing layout: members are placed from the centerline's low end upward.
/// </summary>
public static class SectionFraming
{
    /// <param name="centerOffset">Signed offset from centerline to the studded layer's face.</param>
    /// <param name="plate">Plate thickness; 0 suppresses the framing entirely.</param>
    /// <param name="depth">How far framing extends perpendicular to the centerline; 0 suppresses likewise.</param>
    /// <param name="symbol">Member symbol; a C-channel draws one track member per end.</param>
    public static SectionFramingResult Layout(WallPath path, double centerOffset,
        double plate, double depth, string symbol)
    {
        var result = new SectionFramingResult();
        // Closed paths and zero, negative or NaN plate or depth return an empty result.
        if (path.Closed || !(plate > 0) || !(depth > 0)) return result;

        var centerline = path.Offset(centerOffset).ToList();
        double length = centerline.Sum(s => s.Length);
        bool cChannel = symbol == StudSpec.SymbolC;
        int bottomPlates = 1;                  // plates at the low end
        int topPlates = cChannel ? 1 : 2;      // plates at the high end

        // Example: three 1.5 plates need 4.5, so a span shorter than that yields no members.
        if ((bottomPlates + topPlates) * plate > length + 1e-9)  // members would overlap: decline to guess
            return result;

        // Low end means lower Y, so members are placed upward regardless of path direction.
        bool bottomAtStart = centerline[0].Start.Y <= centerline[^1].End.Y;
        double up = bottomAtStart ? 1 : -1;

        if (cChannel)
        {
            result.Members.Add(Member(plate / 2, true, StudSpec.SymbolTrack));
            // The top track is turned the other way so both tracks open toward the span.
            result.Members.Add(Member(length - plate / 2, false, StudSpec.SymbolTrack));
        }
        else
        {
            result.Members.Add(Member(plate / 2, true, symbol));
            // Non-C walls get a double top plate: its members sit at 1.5 and 0.5 plate below the
            // top.
            result.Members.Add(Member(length - plate * 1.5, true, symbol));
            result.Members.Add(Member(length - plate / 2, true, symbol));
        }

        // The C-channel outline runs the full span, while plates trim the outline at both ends.
        double outlineStart = cChannel ? 0 : plate * bottomPlates;
        double outlineEnd = cChannel ? length : length - plate * topPlates;
        result.Beyond = Outline(centerline, Along(outlineStart), Along(outlineEnd), depth / 2);
        return result;

        // Station of the point this distance along the span from the low end.
        double Along(double fromBottom) => bottomAtStart ? fromBottom : length - fromBottom;

        StudSymbol Member(double fromBottom, bool opensUp, string kind)
        {
            var (point, tangent) = Frame(centerline, Along(fromBottom));
            return new StudSymbol(point, tangent * up * (opensUp ? 1 : -1), plate, depth, kind);
        }
    }

    /// <summary>The band of half-width <c>half</c> about the span, with arcs sampled so curved parts follow the curve.</summary>
    private static Loop Outline(List<Segment2> centerline, double s0, double s1, double half)
    {
        if (s1 < s0) (s0, s1) = (s1, s0);

        var stations = new List<double> { s0 };
        double acc = 0;
        foreach (var seg in centerline)
        {
            // Arcs are sampled about every 5.6 degrees (pi/32), so the outline follows the curve.
            int steps = seg is ArcSeg arc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.Sweep) / (Math.PI / 32))) : 1;
            for (int i = 1; i <= steps; i++)
            {
                double station = acc + seg.Length * i / steps;
                if (station > s0 + 1e-9 && station < s1 - 1e-9) stations.Add(station);
            }
            acc += seg.Length;
        }
        stations.Add(s1);

        var a = new List<Vec2>();
        var b = new List<Vec2>();
        foreach (double station in stations)
        {
            var (point, tangent) = Frame(centerline, station);
            a.Add(point + tangent.Left * half);
            b.Add(point - tangent.Left * half);
        }
        // The reversed B side joins A into one ring going around the band.
        b.Reverse();
        var ring = b.Concat(a).ToList();
        var edges = new List<Segment2>();
        for (int i = 0; i < ring.Count; i++) edges.Add(new LineSeg(ring[i], ring[(i + 1) % ring.Count]));
        return new Loop(edges);
    }

    /// <summary>Centerline point and travel-direction tangent at a station (clamped).</summary>
    private static (Vec2 Point, Vec2 Tangent) Frame(List<Segment2> segments, double station)
    {
        double s = Math.Max(0, station);
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            // Stations beyond the end clamp to the last segment, and t is capped at 1.
            if (s > seg.Length && i != segments.Count - 1) { s -= seg.Length; continue; }
            double t = seg.Length > 0 ? Math.Min(1, s / seg.Length) : 0;
            var tangent = seg is ArcSeg arc ? arc.StartTangent.Rotate(arc.Sweep * t) : seg.StartTangent;
            return (seg.PointAt(t), tangent);
        }
        throw new InvalidOperationException("Empty curve.");
    }
}
