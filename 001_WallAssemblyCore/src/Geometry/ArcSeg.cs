/*
 * Describes a circular arc by its start, start tangent and end; the constructor derives the signed
 * sweep, radius and center, and the other members read from those. FromThreePoints turns three
 * points into a start tangent so it can reuse that constructor, or returns a line when the points
 * are collinear.
 */
using System;
using System.Collections.Generic;

namespace WallAssembly.Core.Geometry;

/// <summary>
/// A circular arc segment.
/// </summary>
public sealed class ArcSeg : Segment2
{
    private readonly Vec2 _startTangent;

    /// <summary>Creates the arc from its start point, its start tangent and its end point.</summary>
    public ArcSeg(Vec2 start, Vec2 startTangent, Vec2 end)
        : base(start, end)
    {
        var tangent = startTangent.Unit();
        var offset = end - start;
        var sweep = Math.Atan2(Vec2.Cross(tangent, offset), Vec2.Dot(tangent, offset));

        // A chord along the tangent, either way, makes the sine zero and the radius undefined.
        if (offset.Length <= 0 || Math.Abs(Math.Sin(sweep)) < 1e-12)
        {
            throw new WallGeometryException("Degenerate arc (its end points and tangent are in a straight line).");
        }

        _startTangent = tangent;
        Sweep = sweep * 2;
        // Example: tangent (1,0), start (0,0) and end (1,1) give a half-sweep of π/4, a Sweep of
        // π/2 and a radius of √2 / (2·sin π/4) = 1.
        Radius = offset.Length / (2 * Math.Abs(Math.Sin(sweep)));
        Center = start + tangent.Left * (Radius * Math.Sign(sweep));
    }

    public Vec2 Center { get; }

    public double Radius { get; }

    /// <summary>The signed sweep in radians (positive = counter-clockwise).</summary>
    public double Sweep { get; }

    public bool IsCounterClockwise => Sweep > 0;

    public override Vec2 StartTangent => _startTangent;

    public override Vec2 EndTangent => _startTangent.Rotate(Sweep);

    public override double Length => Radius * Math.Abs(Sweep);

    /// <summary>
    /// The reversed arc starts at End heading back along the end tangent, so its sweep has the
    /// opposite sign.
    /// </summary>
    public override Segment2 Reversed() => new ArcSeg(End, -EndTangent, Start);

    public override Vec2 PointAt(double t)
    {
        var angle = (Start - Center).Angle + Sweep * t;
        return Center + new Vec2(Math.Cos(angle), Math.Sin(angle)) * Radius;
    }

    /// <summary>The point halfway along the arc.</summary>
    public Vec2 MidPoint => PointAt(0.5);

    /// <summary>
    /// Signed like Sweep, so the terms of a closed loop sum to its signed area.
    /// </summary>
    public override double AreaTerm
    {
        get
        {
            // Shoelace area plus the circular segment between chord and arc.
            return (Vec2.Cross(Start, End) / 2) + (Radius * Radius / 2 * (Sweep - Math.Sin(Sweep)));
        }
    }

    public override IEnumerable<Vec2> Sample(int arcDivisions = 16)
    {
        // A quarter-turn arc with 16 divisions gives 8 intervals, hence 9 points.
        int n = Math.Max(2, (int)Math.Ceiling(arcDivisions * Math.Abs(Sweep) / Math.PI));
        yield return Start;
        for (int i = 1; i < n; i++)
        {
            yield return PointAt(i / (double)n);
        }

        yield return End;
    }

    /// <summary>
    /// Recovers the arc through three points, or the straight line when they are collinear.
    /// </summary>
    public static Segment2 FromThreePoints(Vec2 a, Vec2 mid, Vec2 b, double tolerance = 1e-9)
    {
        double cross = Vec2.Cross(mid - a, b - a);
        double scale = Math.Max((mid - a).Length, (b - a).Length);
        if (Math.Abs(cross) <= tolerance * scale)
        {
            return new LineSeg(a, b);
        }

        // d is zero only for collinear points, which are excluded above.
        double d = 2 * ((a.X * (mid.Y - b.Y)) + (mid.X * (b.Y - a.Y)) + (b.X * (a.Y - mid.Y)));
        double a2 = a.X * a.X + (a.Y * a.Y);
        double m2 = mid.X * mid.X + (mid.Y * mid.Y);
        double b2 = b.X * b.X + (b.Y * b.Y);
        var center = new Vec2(
            (a2 * (mid.Y - b.Y) + (m2 * (b.Y - a.Y)) + (b2 * (a.Y - mid.Y))) / d,
            (a2 * (b.X - mid.X) + (m2 * (a.X - b.X)) + (b2 * (mid.X - a.X))) / d);

        var outward = (a - center).Unit();
        // cross is positive when a, mid and b run counter-clockwise; mid only picks which of the
        // two arcs through a and b is built.
        var tangent = cross > 0 ? outward.Left : -outward.Left;
        return new ArcSeg(a, tangent, b);
    }

    public override string ToString() =>
        $"Arc {Start} → {End} r={Radius:0.####} sweep={Sweep * 180 / Math.PI:0.##}°";
}
