/*
 * Models the centerlines that paths offset from, as lines or circles, and finds where two of them
 * meet. Each Intersect switches on the other carrier's concrete type and forwards to the matching
 * Intersect2 formula, so a line and a circle share one routine whichever side calls it. Any other
 * subclass gets no points. CircleCarrier also keeps a travel sense, which only TangentAt uses.
 */
namespace WallAssembly.Core.Geometry;

/// <summary>
/// The centerline a path offsets from: a line or a circle.
/// </summary>
public abstract class Carrier
{
    public abstract IEnumerable<Vec2> Intersect(Carrier other);
}

public sealed class LineCarrier : Carrier
{
    public Vec2 Point { get; }
    public Vec2 Direction { get; }
    /// <summary>
    /// Direction is stored at unit length because LineCircle's quadratic treats its direction as
    /// unit.
    /// </summary>
    public LineCarrier(Vec2 point, Vec2 direction) { Point = point; Direction = direction.Unit(); }

    public override IEnumerable<Vec2> Intersect(Carrier other) => other switch
    {
        LineCarrier l => Intersect2.LineLine(Point, Direction, l.Point, l.Direction),
        CircleCarrier c => Intersect2.LineCircle(Point, Direction, c.Center, c.Radius),
        _ => Array.Empty<Vec2>(),
    };
}

public sealed class CircleCarrier : Carrier
{
    public Vec2 Center { get; }
    public double Radius { get; }

    /// <summary>
    /// True for counterclockwise travel.
    /// </summary>
    public bool CounterClockwise { get; }

    public CircleCarrier(Vec2 center, double radius, bool counterClockwise)
    { Center = center; Radius = radius; CounterClockwise = counterClockwise; }

    /// <summary>Unit tangent at a point believed to lie on this circle, in the direction of travel.</summary>
    public Vec2 TangentAt(Vec2 point)
    {
        Vec2 outward = (point - Center).Unit();
        return CounterClockwise ? outward.Left : -outward.Left;
    }

    public override IEnumerable<Vec2> Intersect(Carrier other) => other switch
    {
        LineCarrier l => Intersect2.LineCircle(l.Point, l.Direction, Center, Radius),
        CircleCarrier c => Intersect2.CircleCircle(Center, Radius, c.Center, c.Radius),
        _ => Array.Empty<Vec2>(),
    };
}

/// <summary>
/// Intersections are returned in no contractual order and may hold 0, 1 or 2 points.
/// </summary>
public static class Intersect2
{
    public static IEnumerable<Vec2> LineLine(Vec2 p1, Vec2 d1, Vec2 p2, Vec2 d2)
    {
        double cross = Vec2.Cross(d1, d2);
        // Parallel lines yield nothing, and so do coincident ones.
        if (Math.Abs(cross) < 1e-12) yield break;
        // Crossing both sides of p1 + d1·t = p2 + d2·s with d2 removes s. For example, p1=(0,0),
        // d1=(1,0), p2=(2,-1) and d2=(0,1) give cross 1 and t=2, so the point is (2,0).
        double t = Vec2.Cross(p2 - p1, d2) / cross;
        yield return p1 + d1 * t;
    }

    public static IEnumerable<Vec2> LineCircle(Vec2 p, Vec2 d, Vec2 center, double radius)
    {
        Vec2 f = p - center;
        // With a unit d, the points satisfy t² + 2bt + c = 0, so t = -b ± √(b² - c). The tolerance
        // scales with radius², so a near-tangent line still counts as touching.
        double b = Vec2.Dot(f, d), c = Vec2.Dot(f, f) - radius * radius;
        double disc = b * b - c;
        if (disc < -1e-12 * Math.Max(1, radius * radius)) yield break;
        double s = Math.Sqrt(Math.Max(0, disc));
        yield return p + d * (-b - s);
        if (s > 0) yield return p + d * (-b + s);
    }

    public static IEnumerable<Vec2> CircleCircle(Vec2 c1, double r1, Vec2 c2, double r2)
    {
        Vec2 delta = c2 - c1;
        double dist = delta.Length;
        if (dist < 1e-12 || dist > r1 + r2 + 1e-12 || dist < Math.Abs(r1 - r2) - 1e-12) yield break;
        // a is the distance from c1 to the chord's midpoint and h is half the chord. With r=5 at
        // (0,0) and (8,0), a=4 and h=3, giving (4,3) and (4,-3).
        double a = (r1 * r1 - r2 * r2 + dist * dist) / (2 * dist);
        double h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
        Vec2 u = delta / dist;
        var mid = c1 + u * a;
        yield return mid + u.Left * h;
        if (h > 0) yield return mid - u.Left * h;
    }
}
