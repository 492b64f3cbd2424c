using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;

namespace WallAssembly.Plugin.Input;

/// <summary>
/// Asks for the side of the object to build on, by hovering over the model.
///
/// Each queued object is built both ways up front, so the preview just picks between two
/// ready-made walls instead of rebuilding a wall per pixel of mouse movement.
///
/// Per object, not per point: with several walls queued each one previews the side of its
/// own path that the cursor is on.
/// </summary>
public sealed class GetWallSide : GetPoint
{
    private readonly IReadOnlyList<WallInput> _inputs;
    private readonly WallOptions _options;
    private readonly double _tolerance;

    private WallBuild[] _left = Array.Empty<WallBuild>();
    private WallBuild[] _right = Array.Empty<WallBuild>();
    private static readonly System.Drawing.Color SideAColor = System.Drawing.Color.FromArgb(220, 30, 30);
    private static readonly System.Drawing.Color SideBColor = System.Drawing.Color.FromArgb(30, 30, 30);
    private static readonly System.Drawing.Color ErrorColor = System.Drawing.Color.FromArgb(200, 0, 0);

    public GetWallSide(IReadOnlyList<WallInput> inputs, WallOptions options, WallType type, double tolerance)
    {
        _inputs = inputs;
        _options = options;
        _tolerance = tolerance;
        // The cursor is held to the first input's plane; the other inputs are assumed to be
        // previewed on that same plane.
        Constrain(inputs[0].Mapper.Plane, false);
        Rebuild(type);
    }

    /// <summary>Call when the chosen type changes, so the preview follows it.</summary>
    public void Rebuild(WallType type)
    {
        // Both sides are built for every input up front, so moving the mouse only chooses between
        // them. A type change needs a call here, or the preview shows the old type.
        _left = _inputs.Select(i => WallBuild.Try(type, i, 1, _options, _tolerance)).ToArray();
        _right = _inputs.Select(i => WallBuild.Try(type, i, -1, _options, _tolerance)).ToArray();
    }

    /// <summary>The wall for each input at the cursor — built on the side of its own path that the point is on.</summary>
    public WallBuild[] ForPoint(Point3d point) =>
        _inputs.Select((input, i) => input.IsLeft(point) ? _left[i] : _right[i]).ToArray();

    protected override void OnDynamicDraw(GetPointDrawEventArgs e)
    {
        base.OnDynamicDraw(e);

        var errors = new List<string>();
        foreach (var wall in ForPoint(e.CurrentPoint))
        {
            if (wall.Wall is null)
            {
                // When Wall is null, Error is expected to be set, and the error is shown in place
                // of that wall.
                errors.Add(wall.Error!);
                continue;
            }

            for (var i = 0; i < wall.Outlines.Length; i++)
                e.Display.DrawCurve(wall.Outlines[i], wall.Colors[i]);

            foreach (var (line, colour) in wall.StudLines)
                e.Display.DrawCurve(line, colour);

            // Each face in its own colour, with a dot naming its side.
            e.Display.DrawCurve(wall.SideAFace, SideAColor, 3);
            e.Display.DrawCurve(wall.SideBFace, SideBColor, 3);
            e.Display.DrawDot(wall.SideALabelPoint, wall.Wall.Type.SideA, SideAColor, System.Drawing.Color.White);
            e.Display.DrawDot(wall.SideBLabelPoint, wall.Wall.Type.SideB, SideBColor, System.Drawing.Color.White);
        }

        if (errors.Count > 0)
        {
            // Distinct shows an error shared by several inputs only once at the cursor.
            e.Display.Draw2dText(string.Join("\n", errors.Distinct()), ErrorColor, e.CurrentPoint, false, 14);
        }
    }
}
