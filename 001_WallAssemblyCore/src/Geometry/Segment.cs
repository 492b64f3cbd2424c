namespace WallAssembly.Core.Geometry;

/// <summary>
/// An oriented piece of a path.
/// </summary>
public abstract class Segment2
{
    public Vec2 Start { get; }
    public Vec2 End { get; }

    protected Segment2(Vec2 start, Vec2 end) { Start = start; End = end; }

    public abstract Vec2 StartTangent { get; }
    public abstract Vec2 EndTangent { get; }
    public abstract double Length { get; }

    public abstract Vec2 PointAt(double t);

    public abstract Segment2 Reversed();

    /// <summary>This segment's contribution to the signed area of a closed loop.</summary>
    public abstract double AreaTerm { get; }

    public abstract IEnumerable<Vec2> Sample(int arcDivisions = 16);
}

/// <summary>
/// Straight segment. Degenerate lines between two equal points are representable and produce zero Length.
/// </summary>
public sealed class LineSeg : Segment2
{
    public LineSeg(Vec2 start, Vec2 end) : base(start, end) { }

    /// <summary>
    /// A zero-length line has no defined Direction; its result depends on Vec2.Unit.
    /// </summary>
    public Vec2 Direction => (End - Start).Unit();
    public override Vec2 StartTangent => Direction;
    public override Vec2 EndTangent => Direction;
    public override double Length => Start.DistanceTo(End);

    public override Vec2 PointAt(double t) => Vec2.Lerp(Start, End, t);

    public override Segment2 Reversed() => new LineSeg(End, Start);

    /// <summary>
    /// Adding these cross products around a closed loop gives the shoelace signed area, positive
    /// for counterclockwise order.
    /// </summary>
    public override double AreaTerm => Vec2.Cross(Start, End) / 2;

    public override IEnumerable<Vec2> Sample(int arcDivisions = 16)
    {
        yield return Start;
        yield return End;
    }

    public override string ToString() => $"Line {Start} → {End}";
}
