namespace WallAssembly.Core.Geometry;

/// <summary>A framing member's symbol: a rectangle placed along the wall.</summary>
public sealed class StudSymbol
{
    /// <summary>
    /// The direction is stored as given; Corners assumes it is a unit vector.
    /// </summary>
    public StudSymbol(Vec2 center, Vec2 direction, double width, double depth, string symbol)
    {
        Center = center;
        Direction = direction;
        Width = width;
        Depth = depth;
        Symbol = symbol;
    }

    /// <summary>The member's center.</summary>
    public Vec2 Center { get; }

    /// <summary>The unit vector along the wall — the member's length.</summary>
    public Vec2 Direction { get; }

    /// <summary>The member's length, along the wall.</summary>
    public double Width { get; }

    /// <summary>The member's depth, across the wall.</summary>
    public double Depth { get; }

    /// <summary>The symbol shown in the plan.</summary>
    public string Symbol { get; }

    public double Angle => Direction.Angle;

    /// <summary>The four corners, around the rectangle.</summary>
    public Vec2[] Corners
    {
        get
        {
            // Width spans the wall's direction and depth spans its left normal, so the rectangle's
            // long side follows the wall.
            var across = Direction * (Width / 2);
            var along = Direction.Left * (Depth / 2);
            // The corners go round in order, counter-clockwise when Direction points along the
            // wall.
            return new[]
            {
                Center - across - along,
                Center + across - along,
                Center + across + along,
                Center - across + along,
            };
        }
    }
}
