using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;

namespace WallAssembly.Tests;

public class WallBuilderTests
{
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

    internal static WallPath Polyline(bool closed, params (double X, double Y)[] points)
    {
        var segments = new List<Segment2>();
        for (int i = 0; i + 1 < points.Length; i++)
            segments.Add(new LineSeg(new Vec2(points[i].X, points[i].Y), new Vec2(points[i + 1].X, points[i + 1].Y)));
        return new WallPath(segments, closed, 0.001);
    }

    private static WallPath Circle(double radius) => new(new List<Segment2>
    {
        new ArcSeg(new Vec2(radius, 0), new Vec2(0, 1), new Vec2(-radius, 0)),
        new ArcSeg(new Vec2(-radius, 0), new Vec2(0, -1), new Vec2(radius, 0)),
    }, true, 0.001);

    [Fact]
    public void StraightPlanWallHasLayerAreasStudsBattAndFaces()
    {
        var wall = WallBuilder.Build(Partition(), Polyline(false, (0, 0), (120, 0)), 1, new WallOptions());

        Assert.Equal(new[] { 75.0, 420, 75 }, wall.Regions.Select(r => Math.Round(r.Area, 6)));
        var studs = wall.Regions[1].Studs;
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
        Assert.Equal(new[] { 0.75, 93.75, 95.25 }, plates.Studs.Select(s => Math.Round(s.Center.Y, 6)));
        Assert.NotNull(plates.Beyond);

        var tracks = WallBuilder.Build(Partition("c"), path, 1, new WallOptions { View = DraftView.Section }).Regions[1];
        Assert.Equal(new[] { "u", "u" }, tracks.Studs.Select(s => s.Symbol));
        Assert.Equal(96 * 3.5, tracks.Beyond!.Area, 6);
    }
}
