using Rhino.DocObjects;
using Rhino.Geometry;
using WallAssembly.Core.Geometry;
using WallAssembly.Plugin.Adapters;

namespace WallAssembly.Plugin.Input;

/// <summary>
/// One curve queued to become a wall: the source object, its centreline path and the
/// mapper between model space and the wall's plane.
/// </summary>
public sealed class WallInput
{
    public ObjRef Source { get; }
    public WallPath Path { get; }
    public PlaneMapper Mapper { get; }
    public int Number { get; }

    public WallInput(ObjRef source, WallPath path, PlaneMapper mapper, int number)
    {
        Source = source;
        Path = path;
        Mapper = mapper;
        Number = number;
    }

    /// <summary>Whether a model-space point is on the path's left.</summary>
    public bool IsLeft(Point3d point) => Path.SideOf(Mapper.ToPlane(point)) > 0;
}
