using WallAssembly.Core.Model;

namespace WallAssembly.Core.Geometry;

/// <summary>
/// One layer's band: its offsets from the centerline to its Side A and Side B boundaries.
/// </summary>
public readonly struct LayerBand
{
    /// <summary>The layer's index in the type's list.</summary>
    public readonly int LayerIndex;

    /// <summary>Centerline offset to this band's Side A boundary.</summary>
    public readonly double SideAOffset;

    /// <summary>Centerline offset to this band's Side B boundary.</summary>
    public readonly double SideBOffset;

    public LayerBand(int layerIndex, double sideAOffset, double sideBOffset)
    {
        LayerIndex = layerIndex;
        SideAOffset = sideAOffset;
        SideBOffset = sideBOffset;
    }

    public double Min => Math.Min(SideAOffset, SideBOffset);

    public double Max => Math.Max(SideAOffset, SideBOffset);
}

/// <summary>
/// The type's layers folded into offsets from the centerline.
/// </summary>
public static class LayerStack
{
    /// <param name="scale">Factor applied to every layer thickness.</param>
    public static IReadOnlyList<LayerBand> Compute(WallType type, WallAlignment alignment, bool flip, double scale = 1.0)
    {
        if (type.Layers.Count == 0)
            throw new ArgumentException($"Type {type.Id} has no layers.", nameof(type));

        int count = type.Layers.Count;
        var order = new int[count];
        for (int i = 0; i < count; i++)
            order[i] = flip ? count - 1 - i : i;

        double total = type.TotalThickness * scale;
        double start;
        switch (alignment)
        {
            case WallAlignment.Face:       start = 0; break;
            // Centerline alignment starts half the scaled total before zero, so the bands span
            // -total/2 to +total/2.
            case WallAlignment.Centerline: start = total / 2; break;
            case WallAlignment.StudFace:
            {
                int stud = type.PrimaryStudLayerIndex;
                if (stud < 0)
                    throw new WallGeometryException($"Type {type.Id} has no stud layer, so Alignment=StudFace cannot be used.");
                start = 0;
                // StudFace puts the offset zero at the face where the primary stud layer begins in
                // walk order.
                for (int i = 0; i < count && order[i] != stud; i++)
                    start += type.Layers[order[i]].Thickness * scale;
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(alignment));
        }

        var bands = new LayerBand[count];
        double offset = -start;
        for (int i = 0; i < count; i++)
        {
            int layer = order[i];
            double end = offset + type.Layers[layer].Thickness * scale;
            // When flipped, each band's Side A is its far end, so SideAOffset is greater than
            // SideBOffset.
            bands[layer] = flip ? new LayerBand(layer, end, offset) : new LayerBand(layer, offset, end);
            offset = end;
        }
        return bands;
    }
}
