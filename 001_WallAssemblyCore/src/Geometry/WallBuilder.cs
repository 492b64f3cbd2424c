using System;
using System.Collections.Generic;
using System.Linq;
using WallAssembly.Core.Model;

namespace WallAssembly.Core.Geometry;

/// <summary>
/// One hatch piece of a layer: its profile is the layer's band over a run of segments.
/// </summary>
public sealed class HatchPiece
{
    public HatchPiece(Loop outer, Loop? inner, double? directionAngle, double startAngle, Vec2 fitBase)
    {
        Outer = outer;
        Inner = inner;
        DirectionAngle = directionAngle;
        StartAngle = startAngle;
        FitBase = fitBase;
    }

    public Loop Outer { get; }

    public Loop? Inner { get; }

    /// <summary>The angle of the piece's single straight segment, in radians; null where there is no single direction to hatch along.</summary>
    public double? DirectionAngle { get; }

    /// <summary>The direction the piece starts in, in radians.</summary>
    public double StartAngle { get; }

    /// <summary>The piece's start corner on whichever face lies further right of its start direction.</summary>
    public Vec2 FitBase { get; }

    /// <summary>The area, with the inner loop cut out.</summary>
    public double Area => Outer.Area - (Inner?.Area ?? 0);
}

/// <summary>
/// One layer's region of the assembled wall: the band between its two offset centerlines,
/// split into its hatch pieces.
/// </summary>
public sealed class LayerRegion
{
    public LayerRegion(int layerIndex, WallLayer layer, LayerBand band, Loop outer, Loop? inner,
        IReadOnlyList<HatchPiece> pieces, IReadOnlyList<StudSymbol> studs,
        IReadOnlyList<IReadOnlyList<Vec2>> batt, Loop? beyond = null)
    {
        Beyond = beyond;
        LayerIndex = layerIndex;
        Layer = layer;
        Band = band;
        Outer = outer;
        Inner = inner;
        Pieces = pieces;
        Studs = studs;
        Batt = batt;
    }

    public int LayerIndex { get; }

    public WallLayer Layer { get; }

    public LayerBand Band { get; }

    public Loop Outer { get; }

    public Loop? Inner { get; }

    public IReadOnlyList<HatchPiece> Pieces { get; }

    public IReadOnlyList<StudSymbol> Studs { get; }

    public IReadOnlyList<IReadOnlyList<Vec2>> Batt { get; }

    /// <summary>The outline the section framing reports beyond its members; null where there is none.</summary>
    public Loop? Beyond { get; }

    public double Area => Outer.Area - (Inner?.Area ?? 0);
}

/// <summary>
/// The construction of one wall: its layer regions, its two outer faces, and the studs and batt that fill its layers.
/// </summary>
public sealed class WallResult
{
    public WallResult(WallType type, bool closed, IReadOnlyList<LayerRegion> regions,
        IReadOnlyList<Segment2> sideAFace, IReadOnlyList<Segment2> sideBFace)
    {
        Type = type;
        Closed = closed;
        Regions = regions;
        SideAFace = sideAFace;
        SideBFace = sideBFace;
    }

    public WallType Type { get; }

    public bool Closed { get; }

    public IReadOnlyList<LayerRegion> Regions { get; }

    /// <summary>The first layer's side A face.</summary>
    public IReadOnlyList<Segment2> SideAFace { get; }

    /// <summary>The last layer's side B face.</summary>
    public IReadOnlyList<Segment2> SideBFace { get; }
}

/// <summary>Where the path lies in the wall's layer stack.</summary>
public enum WallAlignment
{
    Face,
    Centerline,
    StudFace,
}

/// <summary>Which view the wall is drafted in.</summary>
public enum DraftView
{
    Plan,
    Section,
}

public sealed class WallOptions
{
    /// <summary>How the layer stack is aligned to the wall's path.</summary>
    public WallAlignment Alignment { get; set; }

    /// <summary>Which way round the assembly is drawn.</summary>
    public bool Flip { get; set; }

    /// <summary>The factor every layer dimension is multiplied by.</summary>
    public double Scale { get; set; } = 1;

    /// <summary>The largest turn at a joint that is still treated as smooth, in radians.</summary>
    public double AngleTolerance { get; set; } = 2 * Math.PI / 180;

    /// <summary>Whether the wall's framing members are drawn.</summary>
    public bool Studs { get; set; } = true;

    /// <summary>Which view the wall is read in.</summary>
    public DraftView View { get; set; }
}

/// <summary>
/// Builds a wall along its path: the regions of its layers, its faces, and the studs and batt of its layers.
/// </summary>
public static class WallBuilder
{
    public static WallResult Build(WallType type, WallPath path, int side, WallOptions options)
    {
        var bands = LayerStack.Compute(type, options.Alignment, options.Flip, options.Scale);
        // A negative side mirrors every offset onto the path's other side.
        double sign = side >= 0 ? 1 : -1;

        // Layers that share a face reuse one offset computation, keyed by the exact distance.
        var offsets = new Dictionary<double, IReadOnlyList<Segment2>>();
        IReadOnlyList<Segment2> OffsetAt(double distance)
        {
            if (!offsets.TryGetValue(distance, out var hit))
            {
                offsets[distance] = hit = path.Offset(sign * distance);
            }

            return hit;
        }

        // Each layer is split into hatch pieces at every joint that is not a smooth joint
        // between two arcs; a run of smoothly joined arcs stays one piece.
        var pieceGroups = PieceGroups(path, options.AngleTolerance);

        var regions = new List<LayerRegion>(bands.Count);
        foreach (var band in bands)
        {
            var near = OffsetAt(band.SideAOffset);
            var far = OffsetAt(band.SideBOffset);
            var layer = type.Layers[band.LayerIndex];

            Loop outer;
            Loop? inner = null;
            if (path.Closed)
            {
                // A closed wall's two faces are the outer and inner loops of a ring.
                var a = new Loop(near);
                var b = new Loop(far);
                (outer, inner) = a.Area >= b.Area ? (a, b) : (b, a);
            }
            else
            {
                outer = Band(near, far, 0, near.Count - 1);
            }

            var pieces = new List<HatchPiece>();
            // Null groups only come from a closed path that is smooth all round; outer and inner
            // then make up the single piece.
            if (pieceGroups == null)
            {
                var (startAngle, fitBase) = FitFrame(near, far, 0);
                pieces.Add(new HatchPiece(outer, inner, directionAngle: null, startAngle, fitBase));
            }
            else
            {
                foreach (var (first, last) in pieceGroups)
                {
                    var (startAngle, fitBase) = FitFrame(near, far, first);
                    // Piece bands have no inner loop; each is one closed outline of its own.
                    pieces.Add(new HatchPiece(Band(near, far, first, last), inner: null,
                        LegAngle(path, first, last), startAngle, fitBase));
                }
            }

            // Members sit on the middle of their layer, no deeper than the layer.
            double center = sign * (band.SideAOffset + band.SideBOffset) / 2;

            bool studs = options.Studs && layer.Studs != null;
            var studSymbols = new List<StudSymbol>();
            Loop? beyond = null;
            if (studs)
            {
                var spec = layer.Studs!;
                // The member's depth is capped at the layer thickness so members never stick out
                // of their layer.
                double memberDepth = Math.Min(spec.Depth * options.Scale, Math.Abs(band.SideBOffset - band.SideAOffset));
                if (options.View == DraftView.Section && spec.Symbol != StudSpec.SymbolDiagonal)
                {
                    // In a section view the members come from the section framing.
                    var framed = SectionFraming.Layout(path, center,
                        spec.Width * options.Scale, memberDepth, spec.Symbol);
                    studSymbols = framed.Members;
                    beyond = framed.Beyond;
                    // Clearing the flag makes the batt below lay without gaps for studs, while the
                    // section members stay in the result.
                    studs = false;
                }
                else
                {
                    studSymbols = StudLayout.Layout(path, center, spec.Width * options.Scale,
                        memberDepth, spec.Spacing * options.Scale, spec.Symbol, options.AngleTolerance);
                }
            }

            var batt = new List<IReadOnlyList<Vec2>>();
            if (layer.Batt is { } fill)
            {
                batt.AddRange(BattLayout.Layout(path, center,
                    thickness: Math.Abs(band.SideBOffset - band.SideAOffset),
                    fill.Period, fill.Amplitude, fill.Loop,
                    studWidth: studs ? layer.Studs!.Width * options.Scale : 0,
                    studSpacing: studs ? layer.Studs!.Spacing * options.Scale : 0,
                    options.AngleTolerance));
            }

            regions.Add(new LayerRegion(band.LayerIndex, layer, band, outer, inner, pieces, studSymbols, batt, beyond));
        }

        // Assumes at least one band; bands[0] and bands[^1] give the wall's two outer faces.
        return new WallResult(type, path.Closed, regions, OffsetAt(bands[0].SideAOffset), OffsetAt(bands[^1].SideBOffset));
    }

    /// <summary>The band between the two side centerlines over a run of segments.</summary>
    private static Loop Band(IReadOnlyList<Segment2> near, IReadOnlyList<Segment2> far, int first, int last)
    {
        // Indices wrap modulo n, so on a closed path a group can run past the last segment back to
        // the first.
        int n = near.Count;
        var indices = new List<int>();
        int i = first;
        while (true)
        {
            indices.Add(i);
            if (i == last)
            {
                break;
            }

            i = (i + 1) % n;
        }

        var segments = new List<Segment2>();
        foreach (int k in indices)
        {
            segments.Add(near[k]);
        }

        // The band runs along the near side, crosses at the last segment's end, returns along the
        // far side reversed and closes at the first start.
        segments.Add(new LineSeg(near[last].End, far[last].End));
        for (int k = indices.Count - 1; k >= 0; k--)
        {
            segments.Add(far[indices[k]].Reversed());
        }

        segments.Add(new LineSeg(far[first].Start, near[first].Start));
        return new Loop(segments);
    }

    /// <summary>
    /// The segment ranges a layer's hatch pieces cover: a new piece starts at every joint that
    /// is not a smooth joint between two arcs. Null for a closed wall that is smooth all round.
    /// </summary>
    private static List<(int First, int Last)>? PieceGroups(WallPath path, double angleTolerance)
    {
        var segs = path.Segments;
        int n = segs.Count;
        // Only a smooth joint between two arcs keeps a piece going; a smooth line-to-arc joint
        // still splits.
        static bool SmoothJoint(WallPath path, IReadOnlyList<Segment2> segs, int n, int k, double tol) =>
            segs[k] is ArcSeg && segs[(k - 1 + n) % n] is ArcSeg && path.IsSmoothJoint(k, tol);

        int start = 0;
        if (path.Closed)
        {
            // A closed path starts its first piece at a non-smooth joint, so no piece is cut in
            // the middle of a smooth run.
            start = Enumerable.Range(0, n).FirstOrDefault(k => !SmoothJoint(path, segs, n, k, angleTolerance), -1);
            if (start < 0)
            {
                return null; // a fully smooth loop: one band
            }
        }

        var groups = new List<(int First, int Last)>();
        int first = start;
        for (int step = 1; step <= n; step++)
        {
            int k = (start + step) % n; // the segment joining at k belongs to the next piece
            // An open path ends at index 0 having gone round once, since segment 0 has no joint
            // before it.
            bool atEnd = step == n || (!path.Closed && k == 0);
            if (atEnd || !SmoothJoint(path, segs, n, k, angleTolerance))
            {
                groups.Add((first, (k - 1 + n) % n));
                first = k;
            }

            if (atEnd)
            {
                break;
            }
        }

        return groups;
    }

    /// <summary>The direction a piece starts in, and its start corner on whichever face lies further right of that direction.</summary>
    private static (double Angle, Vec2 FitBase) FitFrame(
        IReadOnlyList<Segment2> near, IReadOnlyList<Segment2> far, int first)
    {
        var tangent = near[first].StartTangent;
        var left = tangent.Left;
        var nearStart = near[first].Start;
        var farStart = far[first].Start;
        // The face with the smaller projection on the left normal lies further right of the start
        // direction.
        bool nearFirst = Vec2.Dot(nearStart, left) <= Vec2.Dot(farStart, left);
        return (tangent.Angle, nearFirst ? nearStart : farStart);
    }

    /// <summary>
    /// The direction of a piece that is a single straight segment; null otherwise.
    /// </summary>
    private static double? LegAngle(WallPath path, int first, int last) =>
        first == last && path.Segments[first] is LineSeg leg ? leg.Direction.Angle : null;
}
