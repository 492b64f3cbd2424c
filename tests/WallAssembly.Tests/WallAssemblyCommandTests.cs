/*
 * Runs the WallAssembly command end to end in a headless document. Each test draws input curves
 * with macros, then runs the command with options and a side point. It then inspects the added
 * objects through their role, wall-ID and view user strings. The default T1 wall is 0.625 + 3.5 +
 * 0.625 = 4.75 inches thick, so most expected coordinates are that value or half of it.
 */
using Rhino.Geometry;
using WallAssembly.Core.Data;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;
using WallAssembly.Core.Patterns;
using WallAssembly.Plugin;
using WallAssembly.Plugin.Output;

namespace WallAssembly.Tests;

public class WallAssemblyCommandTests
{
    /// <summary>
    /// Returns the first point of the one curve with the given role; Single fails the test if there
    /// are none or several.
    /// </summary>
    private static Point3d Start(Host host, string role) => ((Curve)host.Role(role).Single().Geometry).PointAtStart;

    [Fact]
    public void LoadingSetsUpTheUserFolderAndKeepsExistingFiles()
    {
        using var host = new Host();
        string types = WallAssemblyPlugin.PersonalTypesPath;
        // The personal path lies under Host.Folder because Host sets XDG_CONFIG_HOME to that
        // folder before it loads the plug-in.
        Assert.StartsWith(host.Folder, types);
        Assert.Equal(WallTypeLoader.ReadDefaultJson(), File.ReadAllText(types));
        Assert.Equal(BattMotif.PatText(), File.ReadAllText(WallAssemblyPlugin.PatternFilePath));

        // Loading a second time must leave an existing types file as it is rather than rewrite the
        // defaults.
        File.WriteAllText(types, "mine");
        new WallAssemblyPlugin().Load();
        Assert.Equal("mine", File.ReadAllText(types));
    }

    [Fact]
    public void WallAssemblyDrawsAPlanWallOnAPolyline()
    {
        using var host = new Host();
        host.Run("Polyline 0,0 120,0 120,96 Enter");
        // The side point 60,10 lies above the first leg, so side B lands at +4.75 in Y.
        string output = host.Run("WallAssembly Type=T1 All Enter 60,10");

        Assert.Contains("Preview: ", output);
        Assert.Contains("dots [A, B]", output);
        Assert.Contains("WallAssembly: drew 1 Type 1 wall in plan (3 layers, 4.75\" thick, each grouped).", output);
        var layers = host.Doc.Layers.Select(l => l.FullPath).ToList();
        Assert.Contains("A-WALL::Type 1::Gypsum", layers);
        Assert.Contains("A-WALL::Type 1::Studs", layers);
        Assert.Equal(3, host.Role("boundary").Count);
        Assert.Equal(4, host.Role("hatch").Count);
        Assert.NotEmpty(host.Role("batt"));
        Assert.Equal("WA_2x4", host.Doc.InstanceDefinitions.Single().Name);
        // A diagonal stud of the same size gets its own block, not the X one.
        var diagonal = new StudSymbol(new Vec2(0, 0), new Vec2(1, 0), 1.5, 3.5, StudSpec.SymbolDiagonal);
        int diagonalBlock = new StudBlocks(host.Doc).Definition(new StudSpec { Size = "2x4" }, diagonal);
        Assert.NotEqual(host.Doc.InstanceDefinitions.Find("WA_2x4")!.Index, diagonalBlock);
        Assert.Equal(16, host.Role("stud").Count);
        Assert.Equal(new Point3d(0, 4.75, 0), Start(host, "face-B"));

        var wall = host.Doc.Objects.Where(o => o.Attributes.GetUserString(WallWriter.KeyWallId) != null).ToList();
        Assert.Single(wall.Select(o => o.Attributes.GetUserString(WallWriter.KeyWallId)).Distinct());
        Assert.All(wall, o => Assert.Equal("Plan", o.Attributes.GetUserString(WallWriter.KeyView)));
        // Every object with a wall ID must be a member of group 0.
        Assert.Equal(wall.Count, host.Doc.Groups.GroupMembers(0).Length);
    }

    [Fact]
    public void SidePointOnTheOtherSideDrawsTheWallThere()
    {
        using var host = new Host();
        host.Run("Polyline 0,0 120,0 Enter");
        // A side point below the line mirrors the wall, so side B starts at -4.75.
        host.Run("WallAssembly Type=T1 All Enter 60,-10");
        Assert.Equal(new Point3d(0, -4.75, 0), Start(host, "face-B"));
    }

    [Fact]
    public void ArcsCirclesAndJoinedCurvesBuildWithTheShippedBattHatch()
    {
        using var host = new Host();
        host.Run("Arc 0,0 50,20 100,0");
        host.Run("Circle 200,0 40");
        host.Run("Polyline 300,0 360,0 Enter");
        host.Run("Arc 360,0 380,20 400,0");
        // Joining the polyline with the second arc leaves three curves, which matches "drew 3 Type
        // 2 walls".
        host.Run("Join 3 4 Enter");
        string output = host.Run("WallAssembly Type=T2 All Enter 50,10");

        Assert.Contains("drew 3 Type 2 walls", output);
        int batt = host.Doc.HatchPatterns.FindName("WA-BATT")!.Index;
        var battHatches = host.Role("hatch").Select(o => (Hatch)o.Geometry).Where(h => h.PatternIndex == batt).ToList();
        // The cavities are cut around their studs into many hatches.
        Assert.True(battHatches.Count > 10);
    }

    [Fact]
    public void OptionsApplyDeleteTheInputAndAreRemembered()
    {
        using var host = new Host();
        host.Run("Polyline 0,0 120,0 Enter");
        // Centerline splits the 4.75 thickness so the faces sit at ±2.375, and Flip puts side A on
        // the positive side.
        host.Run("WallAssembly Type=T1 All Enter Alignment=Centerline Flip=Yes Studs=Off DeleteInput=Yes 60,10");

        Assert.Empty(host.Role("stud"));
        Assert.Equal(new Point3d(0, 2.375, 0), Start(host, "face-A"));
        Assert.Equal(new Point3d(0, -2.375, 0), Start(host, "face-B"));
        // Only wall objects remain, which shows that DeleteInput removed the input polyline.
        Assert.All(host.Doc.Objects, o => Assert.NotNull(o.Attributes.GetUserString(WallWriter.KeyWallId)));

        string second = host.Add("Polyline 0,0 0,96 Enter");
        // Cancel ends the second run after its prompt prints, and the prompt echoes the options
        // remembered from the first run.
        string output = host.Run($"WallAssembly {second} Enter Cancel");
        Assert.Contains("( Type=T1  View=Auto  Alignment=Centerline  Flip=Yes  Studs=Off  DeleteInput=Yes )", output);
    }

    [Fact]
    public void SectionViewPlacesPlatesOrTracksAndTheOutlineBeyond()
    {
        using var host = new Host();
        host.Run("Polyline 0,0 0,96 Enter");
        host.Run("WallAssembly Type=T1 1 Enter View=Section 10,10");
        // In section the T1 cavity gets three studs.
        Assert.Equal(3, host.Role("stud").Count);

        string second = host.Add("Polyline 50,0 50,96 Enter");
        host.Run($"WallAssembly Type=T3 {second} Enter 60,10");
        // The T3 wall adds two more, drawn with a block whose name ends in _track, and each wall
        // gets one outline beyond.
        Assert.Equal(5, host.Role("stud").Count);
        Assert.Contains(host.Doc.InstanceDefinitions, d => d.Name.EndsWith("_track"));
        var beyond = host.Role("beyond");
        Assert.Equal(2, beyond.Count);
        Assert.All(beyond, o => Assert.EndsWith("::Studs Beyond", host.Doc.Layers[o.Attributes.LayerIndex].FullPath));
    }

    [Fact]
    public void CurvesThatCannotBeBuiltAreReportedAndTheRestDrawn()
    {
        using var host = new Host();
        // The first curve rises from Z 0 to Z 10, so it is not flat. The small arc is too tight
        // for a Type 2 wall, so only the third curve is drawn.
        host.Run("Polyline 0,0,0 50,0,10 Enter");
        host.Run("Arc 0,0 2,2 4,0");
        host.Run("Polyline 0,20 100,20 Enter");
        string output = host.Run("WallAssembly Type=T2 All Enter 2,1");

        Assert.Contains("WallAssembly: Curve 1: The curve must be flat", output);
        Assert.Contains("text \"Curve 2: The curve bends too tightly", output);
        Assert.Contains("WallAssembly: Curve 2: The curve bends too tightly", output);
        Assert.Contains("drew 1 Type 2 wall in plan", output);
        Assert.Contains("1 could not be drawn", output);
    }

    [Fact]
    public void MillimetreDocumentsGetWallsScaledFromInches()
    {
        using var host = new Host();
        host.Run("Units Millimeters");
        // 3048 mm is 120 inches, so this matches the inch case, and side B sits at 4.75 × 25.4 =
        // 120.65 mm.
        host.Run("Polyline 0,0 3048,0 Enter");
        host.Run("WallAssembly Type=T1 All Enter 100,100");
        Assert.Equal(4.75 * 25.4, Start(host, "face-B").Y, 9);
    }
}
