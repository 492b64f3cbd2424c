/*
 * Builds one 0.5×1 tile of the batt-insulation hatch as straight segments and turns it into .pat
 * line families and text through PatGenerator. Segments lays down a V of two lines and then four
 * quarter arcs. Quarter approximates each arc as a run of equal-angle chords.
 */
using WallAssembly.Core.Geometry;

namespace WallAssembly.Core.Patterns;

/// <summary>
/// The shipped batt-insulation hatch: quarter arcs approximated by chords plus a V pair, gridded into one 0.5×1 tile
/// (WA-BATT.pat).
/// </summary>
public static class BattMotif
{
    public const string PatternName = "WA-BATT";

    public const double TileWidth = 0.5;
    public const double TileHeight = 1.0;

    /// <summary>
    /// Both grids give a snapping step of 1/96 on each axis, because 0.5/48 equals 1/96.
    /// </summary>
    public const int GridX = 48, GridY = 96;

    private const int ChordsPerQuarter = 6;

    /// <summary>
    /// All segments of one tile, in tile coordinates (X 0..TileWidth, Y 0..TileHeight).
    /// </summary>
    public static List<(Vec2 start, Vec2 end)> Segments()
    {
        var segments = new List<(Vec2 start, Vec2 end)>
        {
            (new Vec2(0.0, 0.25), new Vec2(0.25, 0.75)),
            (new Vec2(0.25, 0.75), new Vec2(0.50, 0.25)),
        };
        Quarter(segments, new Vec2(0.0, 0.75), 0.25, 90.0, 0.0);
        Quarter(segments, new Vec2(0.5, 0.75), 0.25, 90.0, 180.0);
        Quarter(segments, new Vec2(0.25, 0.25), 0.25, 270.0, 180.0);
        Quarter(segments, new Vec2(0.25, 0.25), 0.25, 270.0, 360.0);
        return segments;
    }

    private static void Quarter(List<(Vec2 start, Vec2 end)> segments, Vec2 center, double radius,
        double fromDeg, double toDeg)
    {
        Vec2 At(double deg) => center + new Vec2(Math.Cos(deg * Math.PI / 180), Math.Sin(deg * Math.PI / 180)) * radius;
        for (int i = 0; i < ChordsPerQuarter; i++)
        {
            // The angles step evenly, so each chord ends where the next one starts. From 90 to 0,
            // the first chord runs from 90° to 75°.
            double a = fromDeg + (toDeg - fromDeg) * i / ChordsPerQuarter;
            double b = fromDeg + (toDeg - fromDeg) * (i + 1) / ChordsPerQuarter;
            segments.Add((At(a), At(b)));
        }
    }

    public static List<PatLine> Lines() => PatGenerator.Lines(TileWidth, TileHeight, Segments(), GridX, GridY);

    public static string PatText() => PatGenerator.ToPatText(
        PatternName, "Batt insulation (use with fit: one row fills the layer)", Lines());
}
