using System.Globalization;

namespace WallAssembly.Core.Geometry;

/// <summary>A point or vector in the wall's plane.</summary>
public readonly struct Vec2
{
    public Vec2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);

    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);

    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);

    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);

    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);

    public double Length => Math.Sqrt((X * X) + (Y * Y));

    /// <summary>The vector scaled to length 1; a zero vector stays zero.</summary>
    public Vec2 Unit()
    {
        double length = Length;
        return length > 0 ? this / length : this;
    }

    /// <summary>Turned a quarter turn counter-clockwise.</summary>
    public Vec2 Left => new(-Y, X);

    /// <summary>The direction in radians, counter-clockwise from +X.</summary>
    public double Angle => Math.Atan2(Y, X);

    /// <summary>Turned counter-clockwise by the angle in radians.</summary>
    public Vec2 Rotate(double radians)
    {
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return new Vec2((X * cos) - (Y * sin), (X * sin) + (Y * cos));
    }

    public double DistanceTo(Vec2 other) => (other - this).Length;

    public static Vec2 Lerp(Vec2 a, Vec2 b, double t) => a + ((b - a) * t);

    public static double Cross(Vec2 a, Vec2 b) => (a.X * b.Y) - (a.Y * b.X);

    public static double Dot(Vec2 a, Vec2 b) => (a.X * b.X) + (a.Y * b.Y);

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({X:0.####}, {Y:0.####})");
}
