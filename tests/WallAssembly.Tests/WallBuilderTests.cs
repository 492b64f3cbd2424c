/*
 * Tests WallBuilder.Build and WallPath directly, without a document. The Polyline and Circle
 * helpers build segment lists, and Partition supplies a three-layer wall 4.75 inches thick. Each
 * test checks the resulting regions, studs, batt cells and face lines. Side 1 or -1 picks the side
 * of the path the wall grows to, and WallOptions carries the view, alignment and flip.
 */
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;

namespace WallAssembly.Tests;

public class WallBuilderTests
{
    /// <summary>
    /// The layers are gypsum 0.625, a 3.5 cavity with 1.5 × 3.5 studs at 16 spacing, and gypsum
    /// 0.625. The symbol argument lets a test swap the stud symbol.
    /// </summary>
    internal static WallType Partition(string symbol = "x") => new()
    {
        Id = "P",
        Layers =
        {
            new WallLayer { Name = "Gyp A", Thickness = 0.625, Category = LayerCategory.Face },
            new WallLayer
            {
                Name = "Cavity", Thickness = 3.5, Category = LayerCategory.Cavity,
                Studs = new StudSpec { Width = 1.5, Depth = 3.5, Spacing = 16, Symbol = symbol },
                Batt = new BattSpec(),
            },
            new WallLayer { Name = "Gyp B", Thickness = 0.625, Category = LayerCategory.Face },
        },
    };

    /// <summary>
    /// Joins each pair of consecutive points with a line. The closed square below repeats its first
    /// point at the end.
    /// </summary>
    internal static WallPath Polyline(bool closed, params (double X, double Y)[] points)
    {
        var segments = new List<Segment2>();
        for (int i = 0; i + 1 < points.Length; i++)
            segments.Add(new LineSeg(new Vec2(points[i].X, points[i].Y), new Vec2(points[i + 1].X, points[i + 1].Y)));
        return new WallPath(segments, closed, 0.001);
    }

    /// <summary>
    /// Two half-circle arcs close a counter-clockwise ring. Each arc is given its start, the
    /// direction it leaves the start in, and its end.
    /// </summary>
    private static WallPath Circle(double radius) => new(new List<Segment2>
    {
        new ArcSeg(new Vec2(radius, 0), new Vec2(0, 1), new Vec2(-radius, 0)),
        new ArcSeg(new Vec2(-radius, 0), new Vec2(0, -1), new Vec2(radius, 0)),
    }, true, 0.001);

    [Fact]
    public void StraightPlanWallHasLayerAreasStudsBattAndFaces()
    {
        var wall = WallBuilder.Build(Partition(), Polyline(false, (0, 0), (120, 0)), 1, new WallOptions());

        // Each area is length times thickness: 120 × 0.625 = 75 and 120 × 3.5 = 420.
        Assert.Equal(new[] { 75.0, 420, 75 }, wall.Regions.Select(r => Math.Round(r.Area, 6)));
        var studs = wall.Regions[1].Studs;
        // The end studs sit half a width, 0.75, inside each end, and 2.375 = 0.625 + 3.5 / 2
        // centres them in the cavity.
        Assert.Equal(0.75, studs[0].Center.X, 6);
        Assert.Equal(119.25, studs[^1].Center.X, 6);
        Assert.Equal(2.375, studs[0].Center.Y, 6);
        Assert.Equal(9, studs.Count);
        Assert.NotEmpty(wall.Regions[1].Batt);
        Assert.Equal(0, wall.SideAFace[0].Start.Y, 9);
        Assert.Equal(4.75, wall.SideBFace[0].Start.Y, 9);
    }

    [Fact]
    public void SectionWallHasPlatesOrTracksAndTheOutlineBeyond()
    {
        var path = Polyline(false, (0, 0), (0, 96));
        var plates = WallBuilder.Build(Partition(), path, 1, new WallOptions { View = DraftView.Section }).Regions[1];
        // The section runs up Y, with a bottom plate at 0.75 and a double top plate at 96 - 2.25
        // and 96 - 0.75.
        Assert.Equal(new[] { 0.75, 93.75, 95.25 }, plates.Studs.Select(s => Math.Round(s.Center.Y, 6)));
        Assert.NotNull(plates.Beyond);

        var tracks = WallBuilder.Build(Partition("c"), path, 1, new WallOptions { View = DraftView.Section }).Regions[1];
        // The c symbol turns the plates into two u tracks, and the beyond outline covers the whole
        // cavity, 96 × 3.5.
        Assert.Equal(new[] { "u", "u" }, tracks.Studs.Select(s => s.Symbol));
        Assert.Equal(96 * 3.5, tracks.Beyond!.Area, 6);
    }

    [Fact]
    public void AlignmentFlipAndSidePlaceTheFaces()
    {
        var path = Polyline(false, (0, 0), (120, 0));
        (double A, double B) Faces(WallAlignment alignment, bool flip, int side)
        {
            var wall = WallBuilder.Build(Partition(), path, side, new WallOptions { Alignment = alignment, Flip = flip });
            return (Math.Round(wall.SideAFace[0].Start.Y, 9), Math.Round(wall.SideBFace[0].Start.Y, 9));
        }

        // StudFace puts the cavity's side-A edge on the path, so side A is at -0.625 and side B is
        // at 3.5 + 0.625. Flip swaps the faces, and side -1 mirrors them.
        Assert.Equal((-2.375, 2.375), Faces(WallAlignment.Centerline, false, 1));
        Assert.Equal((-0.625, 4.125), Faces(WallAlignment.StudFace, false, 1));
        Assert.Equal((4.75, 0), Faces(WallAlignment.Face, true, 1));
        Assert.Equal((0, -4.75), Faces(WallAlignment.Face, false, -1));
    }

    [Fact]
    public void CornersAreMitredAndStudsTrimmedBeforeThem()
    {
        var wall = WallBuilder.Build(Partition(), Polyline(false, (0, 0), (120, 0), (120, 96)), 1, new WallOptions());

        // The inner face lines at y = 4.75 and x = 120 - 4.75 meet at the mitre point (115.25,
        // 4.75).
        Assert.Equal(new Vec2(115.25, 4.75).ToString(), wall.SideBFace[0].End.ToString());
        Assert.All(wall.Regions, r => Assert.Equal(2, r.Pieces.Count));
        var studs = wall.Regions[1].Studs;
        // The cavity's inner edges meet at x = 120 - 4.125 = 115.875, so the last stud on the
        // first leg stops half a width short, at 115.125. The second leg mirrors this at y = 4.125
        // + 0.75 = 4.875.
        Assert.Contains(studs, s => Math.Abs(s.Center.X - 115.125) < 1e-9 && Math.Abs(s.Center.Y - 2.375) < 1e-9);
        Assert.Contains(studs, s => Math.Abs(s.Center.X - 117.625) < 1e-9 && Math.Abs(s.Center.Y - 4.875) < 1e-9);
    }

    [Fact]
    public void SmoothArcRunsStayOneHatchPieceAndLinesSplit()
    {
        var arcs = new WallPath(new List<Segment2>
        {
            new ArcSeg(new Vec2(0, 0), new Vec2(1, 0), new Vec2(50, 50)),
            new ArcSeg(new Vec2(50, 50), new Vec2(0, 1), new Vec2(0, 100)),
        }, false, 0.001);
        // The two arcs meet tangentially, so they form one piece with no single direction angle. A
        // line followed by an arc splits into a piece at angle 0 and an arc piece.
        var piece = Assert.Single(WallBuilder.Build(Partition(), arcs, 1, new WallOptions()).Regions[0].Pieces);
        Assert.Null(piece.DirectionAngle);

        var lineAndArc = new WallPath(new List<Segment2>
        {
            new LineSeg(new Vec2(-50, 0), new Vec2(0, 0)),
            new ArcSeg(new Vec2(0, 0), new Vec2(1, 0), new Vec2(50, 50)),
        }, false, 0.001);
        var pieces = WallBuilder.Build(Partition(), lineAndArc, 1, new WallOptions()).Regions[0].Pieces;
        Assert.Equal(new double?[] { 0, null }, pieces.Select(p => p.DirectionAngle));
    }

    [Fact]
    public void ClosedRingsHaveOuterAndInnerLoops()
    {
        var circle = WallBuilder.Build(Partition(), Circle(60), 1, new WallOptions());
        var gypsum = circle.Regions[0];
        Assert.Equal(Math.PI * 60 * 60, gypsum.Outer.Area, 6);
        // Side 1 puts the wall inside the circle, so the gypsum is the ring between radius 60 and
        // radius 59.375.
        Assert.Equal(Math.PI * ((60 * 60) - (59.375 * 59.375)), gypsum.Area, 6);
        Assert.NotNull(Assert.Single(gypsum.Pieces).Inner);
        // The studs follow the cavity centre at radius 57.625: 2π × 57.625 / 16 ≈ 22.6, which
        // rounds up to 23.
        Assert.Equal((int)Math.Ceiling(2 * Math.PI * (60 - 2.375) / 16), circle.Regions[1].Studs.Count);

        var square = WallBuilder.Build(Partition(), Polyline(true, (0, 0), (100, 0), (100, 100), (0, 100), (0, 0)), -1, new WallOptions());
        // Side -1 grows the square outward by 4.75 on each side, giving 109.5² - 100² = 1990.25 in
        // total, with one piece per side.
        Assert.Equal((109.5 * 109.5) - (100 * 100), square.Regions.Sum(r => r.Area), 6);
        Assert.Equal(4, square.Regions[0].Pieces.Count);
    }

    [Fact]
    public void BattFillsTheCellsBetweenStuds()
    {
        var cavity = WallBuilder.Build(Partition(), Polyline(false, (0, 0), (120, 0)), 1, new WallOptions()).Regions[1];
        var edges = cavity.Studs.Select(s => s.Center.X).ToList();
        // One cell lies between each pair of neighbouring studs. Each cell stays inside the stud
        // faces (centre ± 0.75) and the cavity's Y range.
        Assert.Equal(edges.Count - 1, cavity.Batt.Count);
        for (int i = 0; i < cavity.Batt.Count; i++)
        {
            Assert.All(cavity.Batt[i], p => Assert.InRange(p.X, edges[i] + 0.75, edges[i + 1] - 0.75));
            Assert.All(cavity.Batt[i], p => Assert.InRange(p.Y, 0.625, 4.125));
        }
    }

    [Fact]
    public void GeometryThatCannotBeBuiltThrowsWallGeometryException()
    {
        Assert.Throws<WallGeometryException>(() => new WallPath(new List<Segment2>(), false, 0.001));
        Assert.Throws<WallGeometryException>(() => Polyline(false, (0, 0), (0.0001, 0)));

        var tight = Assert.Throws<WallGeometryException>(() => WallBuilder.Build(Partition(), Circle(2), 1, new WallOptions()));
        Assert.Contains("bends too tightly", tight.Message);

        // The arc leaves the line's end at a right angle and bends back to (-2, 0), a half circle
        // of radius 1, and offsetting it by 0.9 must fail.
        var hook = new WallPath(new List<Segment2>
        {
            new LineSeg(new Vec2(-10, 0), new Vec2(0, 0)),
            new ArcSeg(new Vec2(0, 0), new Vec2(0, 1), new Vec2(-2, 0)),
        }, false, 0.001);
        Assert.Contains("do not meet", Assert.Throws<WallGeometryException>(() => hook.Offset(0.9)).Message);

        var noStuds = Partition();
        noStuds.Layers[1].Studs = null;
        Assert.Throws<WallGeometryException>(() => WallBuilder.Build(noStuds, Polyline(false, (0, 0), (10, 0)), 1,
            new WallOptions { Alignment = WallAlignment.StudFace }));
    }
}
