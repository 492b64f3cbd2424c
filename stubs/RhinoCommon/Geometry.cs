// Stands in for Rhino's RhinoCommon (Rhino.Geometry value types): only the members the plug-in
// and its host call, with real coordinates. Not Rhino's code.
using System.Globalization;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d Origin => new(0, 0, 0);

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public double DistanceTo(Point3d other) => (other - this).Length;

    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{X:0.###},{Y:0.###},{Z:0.###}");
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    public double Length => Math.Sqrt(this * this);

    /// <summary>The dot product.</summary>
    public static double operator *(Vector3d a, Vector3d b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);
    public static Vector3d operator *(Vector3d a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));

    public Vector3d Unit() => Length > 0 ? this * (1 / Length) : this;
}

public struct Plane
{
    public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        Origin = origin;
        XAxis = xAxis.Unit();
        // Each axis is only made unit length, so a Y direction that is not perpendicular to X
        // stays as given. Rhino's constructor makes the Y axis perpendicular to X.
        YAxis = yAxis.Unit();
    }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; }
    public Vector3d YAxis { get; }
    public Vector3d ZAxis => Vector3d.CrossProduct(XAxis, YAxis);

    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

    public bool ClosestParameter(Point3d point, out double u, out double v)
    {
        var d = point - Origin;
        u = d * XAxis;
        v = d * YAxis;
        return true;
    }

    public Point3d PointAt(double u, double v) => Origin + (XAxis * u) + (YAxis * v);

    public double DistanceTo(Point3d point) => (point - Origin) * ZAxis;
}

/// <summary>A 4x4 matrix acting on points.</summary>
public struct Transform
{
    private readonly double[] _m;

    private Transform(double[] m) => _m = m;

    public static Transform Translation(double x, double y, double z) =>
        new(new double[] { 1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z, 0, 0, 0, 1 });

    /// <summary>Turns by the angle in radians about the axis through the center (right-hand rule).</summary>
    public static Transform Rotation(double angle, Vector3d axis, Point3d center)
    {
        var k = axis.Unit();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var r = new Transform(new double[]
        {
            (t * k.X * k.X) + c, (t * k.X * k.Y) - (s * k.Z), (t * k.X * k.Z) + (s * k.Y), 0,
            (t * k.X * k.Y) + (s * k.Z), (t * k.Y * k.Y) + c, (t * k.Y * k.Z) - (s * k.X), 0,
            (t * k.X * k.Z) - (s * k.Y), (t * k.Y * k.Z) + (s * k.X), (t * k.Z * k.Z) + c, 0,
            0, 0, 0, 1,
        });
        return Translation(center.X, center.Y, center.Z) * r * Translation(-center.X, -center.Y, -center.Z);
    }

    /// <summary>Carries coordinates in the first plane to the same coordinates in the second.</summary>
    public static Transform PlaneToPlane(Plane from, Plane to)
    {
        var f = new Transform(new double[]
        {
            from.XAxis.X, from.XAxis.Y, from.XAxis.Z, 0,
            from.YAxis.X, from.YAxis.Y, from.YAxis.Z, 0,
            from.ZAxis.X, from.ZAxis.Y, from.ZAxis.Z, 0,
            0, 0, 0, 1,
        });
        var t = new Transform(new double[]
        {
            to.XAxis.X, to.YAxis.X, to.ZAxis.X, to.Origin.X,
            to.XAxis.Y, to.YAxis.Y, to.ZAxis.Y, to.Origin.Y,
            to.XAxis.Z, to.YAxis.Z, to.ZAxis.Z, to.Origin.Z,
            0, 0, 0, 1,
        });
        return t * f * Translation(-from.Origin.X, -from.Origin.Y, -from.Origin.Z);
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++)
                    m[(i * 4) + j] += a._m[(i * 4) + k] * b._m[(k * 4) + j];
        return new Transform(m);
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
        var m = t._m;
        return new Point3d(
            (m[0] * p.X) + (m[1] * p.Y) + (m[2] * p.Z) + m[3],
            (m[4] * p.X) + (m[5] * p.Y) + (m[6] * p.Z) + m[7],
            (m[8] * p.X) + (m[9] * p.Y) + (m[10] * p.Z) + m[11]);
    }
}

public struct BoundingBox
{
    public BoundingBox(IEnumerable<Point3d> points)
    {
        // An empty sequence throws here, because Min and Max have no element to work on. Rhino
        // gives an empty, invalid box for no points.
        var list = points.ToList();
        Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
        Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
    }

    public Point3d Min { get; private set; }
    public Point3d Max { get; private set; }

    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    /// <summary>The overlap of two boxes; not valid where they do not meet.</summary>
    public static BoundingBox Intersection(BoundingBox a, BoundingBox b) => new()
    {
        Min = new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
        Max = new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)),
    };

    public override string ToString() => $"{Min} to {Max}";
}

public struct Interval
{
    public Interval(double t0, double t1)
    {
        T0 = t0;
        T1 = t1;
    }

    public double T0 { get; }
    public double T1 { get; }
    public double Mid => (T0 + T1) / 2;

    public double ParameterAt(double normalized) => T0 + ((T1 - T0) * normalized);
}

public struct Line
{
    public Line(Point3d from, Point3d to)
    {
        From = from;
        To = to;
    }

    public Point3d From { get; }
    public Point3d To { get; }
}

/// <summary>A circular arc: its plane (origin at the center), radius and sweep from the plane's X axis.</summary>
public struct Arc
{
    internal Arc(Plane plane, double radius, double angle)
    {
        Plane = plane;
        Radius = radius;
        Angle = angle;
    }

    /// <summary>The arc from the start through the middle point to the end.</summary>
    public Arc(Point3d start, Point3d mid, Point3d end)
    {
        Vector3d a = start - end, b = mid - end;
        var normal = Vector3d.CrossProduct(mid - start, end - start);
        // The circumcenter of the three points.
        var center = end + ((Vector3d.CrossProduct(Vector3d.CrossProduct(a, b), a) * (b * b))
                            + (Vector3d.CrossProduct(b, Vector3d.CrossProduct(a, b)) * (a * a)))
                     * (1 / (2 * (normal * normal)));
        var x = (start - center).Unit();
        Plane = new Plane(center, x, Vector3d.CrossProduct(normal.Unit(), x));
        Radius = center.DistanceTo(start);
        Plane.ClosestParameter(end, out double u, out double v);
        double angle = Math.Atan2(v, u);
        Angle = angle > 0 ? angle : angle + (2 * Math.PI);
    }

    public Plane Plane { get; }
    public double Radius { get; }
    public double Angle { get; }
    public bool IsCircle => Angle >= (2 * Math.PI) - 1e-9;

    public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
}

public class Polyline : List<Point3d>
{
    public Polyline(IEnumerable<Point3d> points)
        : base(points)
    {
    }
}

/// <summary>How two closed planar curves lie: apart, crossing, or one inside the other.</summary>
public enum RegionContainment
{
    Disjoint,
    MutualIntersection,
    MeInsideOther,
    OtherInsideMe,
}
