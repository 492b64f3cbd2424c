using System.Globalization;
using System.Text;
using WallAssembly.Core.Geometry;

namespace WallAssembly.Core.Patterns;

/// <summary>
/// One line family of a .PAT pattern definition: an angle, base point, parallel offset vector, and dash pattern
/// (Autodesk .pat format, e.g. <c>0, 0,0, 0,0.25, 0.0625,-0.0625</c>).
/// </summary>
public sealed class PatLine
{
    public double AngleDegrees { get; }
    public Vec2 Origin { get; }
    public double DeltaX { get; }
    public double DeltaY { get; }
    public IReadOnlyList<double> Dashes { get; }

    public PatLine(double angleDegrees, Vec2 origin, double deltaX, double deltaY, IReadOnlyList<double> dashes)
    {
        AngleDegrees = angleDegrees;
        Origin = origin;
        DeltaX = deltaX;
        DeltaY = deltaY;
        Dashes = dashes;
    }

    public string ToPatText()
    {
        // Invariant culture keeps the decimal point a period, whatever the locale.
        string F(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
        var numbers = new List<string> { F(AngleDegrees), F(Origin.X), F(Origin.Y), F(DeltaX), F(DeltaY) };
        numbers.AddRange(Dashes.Select(F));
        return string.Join(", ", numbers);
    }
}

/// <summary>
/// Turns a set of tile segments into line families that tile seamlessly, with coordinates expressed in units of
/// the tile height (see <see cref="BattMotif"/>).
/// </summary>
public static class PatGenerator
{
    /// <param name="width">Tile width (X).</param>
    /// <param name="height">Tile height (Y).</param>
    /// <param name="segments">All symbol segments inside the tile, as (start, end) in tile coordinates.</param>
    /// <param name="nx"/><param name="ny">Grid resolution the segment endpoints are snapped to.</param>
    public static List<PatLine> Lines(
        double width, double height,
        IEnumerable<(Vec2 start, Vec2 end)> segments, int nx, int ny)
    {
        var lines = new List<PatLine>();
        double scaleX = width / height;     // X in units of the tile height
        double scaleY = 1.0;                // Y: the tile height is the unit

        foreach (var (a, b) in segments)
        {
            // Endpoints are snapped to integer grid steps so the lattice arithmetic below stays
            // exact.
            long p0 = (long)Math.Round(a.X / width * nx), q0 = (long)Math.Round(a.Y / height * ny);
            long p1 = (long)Math.Round(b.X / width * nx), q1 = (long)Math.Round(b.Y / height * ny);
            long d0x = p1 - p0, d0y = q1 - q0;
            // Segments that collapse to one grid point are dropped.
            if (d0x == 0 && d0y == 0) continue;

            // m is the smallest multiple of the segment at which both components become whole
            // tiles, so the line family repeats on the tile lattice.
            long m = Lcm(nx / Gcd(Math.Abs(d0x), nx), ny / Gcd(Math.Abs(d0y), ny));
            // Example: with nx 48, a segment 12 steps across gives 48/Gcd(12,48)=4 in X.
            long dx = d0x * m / nx, dy = d0y * m / ny;          // repeat vector on the tile lattice
            long gcde = Gcd(Math.Abs(dx), Math.Abs(dy));
            // Dividing by the common factor gives the shortest lattice step along the line, so no
            // family is drawn twice over itself.
            dx /= gcde; dy /= gcde;                             // primitive
            // Because dx and dy are coprime, Bezout coefficients exist, and (-v, u) reaches the
            // nearest parallel line through a lattice point.
            var (u, v) = ExtendedGcd(dx, dy);                   // u·dx + v·dy = 1

            var origin = new Vec2(p0 * scaleX / nx, q0 * scaleY / ny);
            var deltaOblique = new Vec2(d0x * scaleX / nx, d0y * scaleY / ny);
            var step = new Vec2(dx * scaleX, dy * scaleY);
            var p = new Vec2(-v * scaleX, u * scaleY);          // neighbouring line of the family
            var along = step.Unit();
            var perp = along.Left;

            double drawDash = deltaOblique.Length;
            // The dash draws the segment once per repeat and skips the rest of the step.
            double gapDash = step.Length - drawDash;
            // When the segment fills the whole repeat, no dash list is written, so the line is
            // solid.
            double[] dashes = gapDash > 1e-9 ? new[] { drawDash, -gapDash } : Array.Empty<double>();

            lines.Add(new PatLine(
                angleDegrees: along.Angle * 180 / Math.PI,
                origin: origin,
                deltaX: Vec2.Dot(p, along),
                deltaY: Vec2.Dot(p, perp),
                dashes: dashes));
        }
        return lines;
    }

    public static string ToPatText(string name, string description, IEnumerable<PatLine> lines)
    {
        var sb = new StringBuilder();
        sb.Append('*').Append(name).Append(", ").Append(description).Append('\n');
        foreach (var line in lines) sb.Append(line.ToPatText()).Append('\n');
        return sb.ToString();
    }

    private static long Gcd(long a, long b) { while (b != 0) (a, b) = (b, a % b); return Math.Abs(a); }
    private static long Lcm(long a, long b) => a / Gcd(a, b) * b;
    private static (long u, long v) ExtendedGcd(long a, long b)
    {
        long oldR = a, r = b, oldS = 1, s = 0, oldT = 0, t = 1;
        while (r != 0)
        {
            long q = oldR / r;
            (oldR, r) = (r, oldR - q * r);
            (oldS, s) = (s, oldS - q * s);
            (oldT, t) = (t, oldT - q * t);
        }
        // A negative remainder flips both coefficients so that u·a + v·b = +1.
        if (oldR < 0) { oldS = -oldS; oldT = -oldT; }
        return (oldS, oldT);
    }
}
