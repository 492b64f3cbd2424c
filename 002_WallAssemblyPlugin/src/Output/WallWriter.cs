/*
 * Writes a built wall into the Rhino document, one region at a time: each region gets a layer
 * under the root and "Type id" layers, then its boundary curves, batt polylines, beyond curve,
 * stud block instances and hatches, and finally the two face curves if the library asks for them.
 * Every object's attributes come from Attributes, which tags it with a fresh wall id, the type id,
 * a role, the view and the layer name. Hatches are built in local XY, cut around studs by
 * CutAroundStuds, then moved onto the mapper's plane. All new ids are returned and grouped
 * together.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using WallAssembly.Core.Data;
using WallAssembly.Core.Geometry;
using WallAssembly.Core.Model;
using WallAssembly.Plugin.Adapters;

namespace WallAssembly.Plugin.Output;

/// <summary>
/// Writes one built wall into the Rhino document.
///
/// Each wall goes on a hierarchy of sub-layers (root → Type id → layer)
/// and a group of the curves it created. Every object carries a user string with the
/// wall's id, so the objects of one wall can be found again.
/// </summary>
public sealed class WallWriter
{
    /// <summary>
    /// Attributes sets the WallId, Type, Role and View keys on every object; the Layer key is set
    /// only when a layer spec is given, so face curves lack it.
    /// </summary>
    public const string KeyWallId = "WallAssembly.WallId";
    public const string KeyType = "WallAssembly.Type";
    public const string KeyLayer = "WallAssembly.Layer";
    public const string KeyRole = "WallAssembly.Role";
    public const string KeyView = "WallAssembly.View";

    private readonly RhinoDoc _doc;
    private readonly WallTypeLibrary _library;
    private readonly HatchPatternResolver _patterns;
    private readonly double _unitScale;
    private readonly double _tolerance;
    private readonly StudBlocks _studBlocks;
    /// <summary>
    /// Set on the first failed boolean, so the warning prints at most once for the writer's
    /// lifetime.
    /// </summary>
    private bool _warnedBoolean;
    /// <summary>
    /// Set at the start of each Write and read by Attributes, so every object of one call carries
    /// that call's view.
    /// </summary>
    private DraftView _view;

    public WallWriter(RhinoDoc doc, WallTypeLibrary library, HatchPatternResolver patterns, double unitScale)
    {
        _doc = doc;
        _library = library;
        _patterns = patterns;
        _unitScale = unitScale;
        // Read once from the document; used for the boolean cut, the containment tests and the
        // stud margin.
        _tolerance = doc.ModelAbsoluteTolerance;
        _studBlocks = new StudBlocks(doc);
    }

    public List<Guid> Write(WallResult wall, PlaneMapper mapper, DraftView view = DraftView.Plan)
    {
        _view = view;
        var type = wall.Type;
        // A new id per call, so writing the same WallResult twice gives two walls that are found
        // separately.
        var wallId = Guid.NewGuid().ToString();
        var ids = new List<Guid>();
        // Maps world XY, where hatches are built, onto the wall's plane.
        var local2World = Transform.PlaneToPlane(Plane.WorldXY, mapper.Plane);

        var parent = FindOrCreateLayer(_library.RootLayer, null, System.Drawing.Color.Black, 0);
        var typeLayer = FindOrCreateLayer($"Type {type.Id}", parent, System.Drawing.Color.Black, 0);

        foreach (var region in wall.Regions)
        {
            var layer = region.Layer;
            WallTypeLoader.TryParseColor(layer.Color, out var r, out var g, out var b);
            // The colour and print width only take effect when the layer is new; an existing layer
            // keeps its own style.
            var layerIndex = FindOrCreateLayer(layer.Layer, typeLayer, System.Drawing.Color.FromArgb(r, g, b), layer.PrintWidth);

            if (layer.Boundary)
            {
                ids.Add(Add(mapper.ToCurve(region.Outer.Segments), layerIndex, wallId, type, layer, "boundary"));
                if (region.Inner is not null)
                    ids.Add(Add(mapper.ToCurve(region.Inner.Segments), layerIndex, wallId, type, layer, "boundary"));
            }

            foreach (var batt in region.Batt)
            {
                var poly = new PolylineCurve(batt.Select(mapper.ToWorld));
                ids.Add(Add(poly, layerIndex, wallId, type, layer, "batt"));
            }

            if (region.Beyond is not null)
            {
                // Beyond curves from every region share one grey "Studs Beyond" layer but are
                // still tagged with their region's layer name.
                var beyondLayer = FindOrCreateLayer("Studs Beyond", typeLayer, System.Drawing.Color.FromArgb(150, 150, 150), 0.09);
                ids.Add(Add(mapper.ToCurve(region.Beyond.Segments), beyondLayer, wallId, type, layer, "beyond"));
            }

            foreach (var studSymbol in region.Studs)
            {
                var definition = _studBlocks.Definition(layer.Studs, studSymbol);
                // A negative index means no definition could be had, so the stud is skipped.
                if (definition < 0) continue;
                var attributes = Attributes(layerIndex, wallId, type, layer, "stud");
                ids.Add(_doc.Objects.AddInstanceObject(definition, StudBlocks.Placement(studSymbol, mapper.Plane), attributes));
            }

            if (!layer.Hatch.IsNone)
            {
                // Resolve returns -1 for an unknown pattern, in which case the layer gets no
                // hatch.
                var pattern = _patterns.Resolve(layer.Hatch.Pattern);
                if (pattern >= 0)
                {
                    var fit = layer.Hatch.Fit;
                    // Band thickness, e.g. offsets 10 and -90 give 100; with Fit on, this is the
                    // pattern scale instead of Hatch.Scale times the unit scale.
                    var fitLength = Math.Abs(region.Band.SideBOffset - region.Band.SideAOffset);
                    var scale = fit ? fitLength : layer.Hatch.Scale * _unitScale;
                    foreach (var part in region.Pieces)
                    {
                        // The layer's rotation is in degrees and is added to the base angle, e.g.
                        // 90 adds π/2; without Fit a missing direction counts as 0.
                        var angle = (fit ? part.StartAngle : part.DirectionAngle ?? 0) + RhinoMath.ToRadians(layer.Hatch.Rotation);
                        var outer = PlaneMapper.ToLocalCurve(part.Outer.Segments);
                        var inner = part.Inner is not null ? new List<Curve> { PlaneMapper.ToLocalCurve(part.Inner.Segments) } : new List<Curve>();

                        foreach (var (cutOuter, cutInner) in CutAroundStuds(outer, inner, region.Studs))
                        {
                            var hatch = Hatch.Create(Plane.WorldXY, cutOuter, cutInner, pattern, angle, scale);
                            if (hatch is not null && hatch.Transform(local2World))
                            {
                                // Set after the transform, so it is given in world coordinates.
                                if (fit) hatch.BasePoint = mapper.ToWorld(part.FitBase);
                                ids.Add(Add(hatch, layerIndex, wallId, type, layer, "hatch"));
                            }
                            else
                            {
                                RhinoApp.WriteLine($"WallAssembly: could not hatch part of \"{layer.Name}\".");
                            }
                        }
                    }
                }
            }
        }

        var faces = _library.Faces;
        if (faces.Draw)
        {
            WallTypeLoader.TryParseColor(faces.Color, out var r, out var g, out var b);
            var faceLayer = FindOrCreateLayer(faces.Layer, typeLayer, System.Drawing.Color.FromArgb(r, g, b), faces.PrintWidth);
            ids.Add(Add(mapper.ToCurve(wall.SideAFace), faceLayer, wallId, type, null, "face-A"));
            ids.Add(Add(mapper.ToCurve(wall.SideBFace), faceLayer, wallId, type, null, "face-B"));
        }

        // A single object, or none, is left ungrouped.
        if (ids.Count > 1) _doc.Groups.Add(ids);
        return ids;
    }

    /// <summary>
    /// Splits an outer/inner curve pair so that every stud under it is left unhatched.
    /// Each stud is subtracted whole from the hatched band; a stud that only clips the
    /// band's edge is still removed entirely.
    ///
    /// Studs whose bounds miss the band are ignored.
    /// </summary>
    private List<(Curve Outer, List<Curve> Inner)> CutAroundStuds(Curve outer, List<Curve> inner, IReadOnlyList<StudSymbol> studs)
    {
        // The uncut pair, returned when there are no studs, none overlap, or the boolean fails.
        var result = new List<(Curve Outer, List<Curve> Inner)> { (outer, inner) };
        if (studs.Count == 0) return result;

        // Only the outer curve's box is tested, so a stud overlapping the box but not the curve
        // still becomes a hole.
        var band = outer.GetBoundingBox(true);
        var holes = new List<Curve>(inner);
        foreach (var stud in studs)
        {
            // A sliver of margin so a stud whose edges sit on the band edge is still removed
            // outright rather than leaving a hairline of hatch along the seam.
            var margin = Math.Max(_tolerance * 10, stud.Depth * 0.01);
            // The enlarged symbol is made only for its corners; Z is flattened to 0 and the first
            // corner repeated to close the outline.
            var corners = new StudSymbol(stud.Center, stud.Direction, stud.Width + 2 * margin, stud.Depth + 2 * margin, stud.Symbol)
                .Corners.Select(c => new Point3d(c.X, c.Y, 0)).ToList();
            corners.Add(corners[0]);

            var poly = new PolylineCurve(corners);
            var bbox = poly.GetBoundingBox(true);
            if (BoundingBox.Intersection(band, bbox).IsValid) holes.Add(poly);
        }

        // No stud was added as a hole, so the boolean is skipped.
        if (holes.Count == inner.Count) return result;

        // Existing inner curves are subtracted along with the studs, so the output pieces carry no
        // separate inner list.
        var pieces = Curve.CreateBooleanDifference(outer, holes, _tolerance);
        if (pieces is null || pieces.Length == 0)
        {
            if (!_warnedBoolean)
            {
                _warnedBoolean = true;
                RhinoApp.WriteLine("WallAssembly: could not cut a hatch around studs; it is drawn under them instead.");
            }
            return result;
        }

        var split = new List<(Curve Outer, List<Curve> Inner)>();
        var holesOut = new List<Curve>();
        foreach (var piece in pieces)
        {
            // A piece inside any other piece is a hole; the rest are outer regions.
            var isHole = pieces.Any(o =>
                !ReferenceEquals(o, piece)
                && Curve.PlanarClosedCurveRelationship(piece, o, Plane.WorldXY, _tolerance) == RegionContainment.MeInsideOther);
            if (isHole) holesOut.Add(piece);
            else split.Add((piece, new List<Curve>()));
        }

        foreach (var hole in holesOut)
        {
            // Each hole goes to the first region that contains it; if none does, the default tuple
            // has a null Inner and the hole is dropped.
            var region = split.FirstOrDefault(r =>
                Curve.PlanarClosedCurveRelationship(hole, r.Outer, Plane.WorldXY, _tolerance) == RegionContainment.MeInsideOther);
            region.Inner?.Add(hole);
        }
        return split;
    }

    private Guid Add(GeometryBase geometry, int layerIndex, string wallId, WallType type, WallLayer? spec, string role)
        => _doc.Objects.Add(geometry, Attributes(layerIndex, wallId, type, spec, role));

    /// <summary>
    /// Starts from the document's defaults, so anything not set here follows the document's current
    /// settings.
    /// </summary>
    private ObjectAttributes Attributes(int layerIndex, string wallId, WallType type, WallLayer? spec, string role)
    {
        var attributes = _doc.CreateDefaultAttributes();
        attributes.LayerIndex = layerIndex;
        attributes.SetUserString(KeyWallId, wallId);
        attributes.SetUserString(KeyType, type.Id);
        attributes.SetUserString(KeyRole, role);
        attributes.SetUserString(KeyView, _view.ToString());
        if (spec is not null) attributes.SetUserString(KeyLayer, spec.Name);
        return attributes;
    }

    /// <summary>Returns the index of the named layer under a parent, creating it (and keeping any style it already has) as needed.</summary>
    private int FindOrCreateLayer(string name, int? parentIndex, System.Drawing.Color color, double printWidth)
    {
        var parent = parentIndex.HasValue ? _doc.Layers[parentIndex.Value] : null;
        // E.g. a parent with full path "A::Type 3" and name "B" give "A::Type 3::B"; no parent
        // means a top-level layer.
        var path = parent is null ? name : parent.FullPath + Layer.NamePathSeparator + name;
        var existing = _doc.Layers.FindByFullPath(path, -1);
        if (existing >= 0) return existing;

        var layer = new Layer { Name = name, Color = color, PlotWeight = printWidth };
        if (parent is not null) layer.ParentLayerId = parent.Id;

        var index = _doc.Layers.Add(layer);
        // Throwing here abandons the rest of Write, leaving objects already added ungrouped.
        if (index < 0) throw new InvalidOperationException($"Could not create layer \"{path}\".");
        return index;
    }
}
