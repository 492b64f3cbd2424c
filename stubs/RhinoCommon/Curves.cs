// Stands in for Rhino's RhinoCommon (Rhino.Geometry curves, hatches and intersections): only the
// members the plug-in and its host call, with real coordinates; arcs are sampled into short chords
// where a computation needs it, and Clipper2 does the curve booleans. Not Rhino's code.
using Clipper2Lib;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);

        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public abstract class Curve : GeometryBase
    {
        private const double ClosedTolerance = 1e-9;

        public abstract Interval Domain { get; }

        public abstract Point3d PointAt(double t);

        public Point3d PointAtStart => PointAt(Domain.T0);

        public Point3d PointAtEnd => PointAt(Domain.T1);

        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= ClosedTolerance;

        public abstract Curve DuplicateCurve();

        /// <summary>The curve as points along it, arcs as short chords.</summary>
        internal abstract List<Point3d> Sample();

        /// <summary>
        /// The accurate argument is ignored: the box is always built from the sampled points.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new(Sample());

        private double GetLength() => Chords(Sample()).Sum(c => c.From.DistanceTo(c.To));

        /// <summary>
        /// The length is measured along the sampled chords, so on an arc the point lies on a chord
        /// rather than on the arc, unlike Rhino, which returns a point on the curve.
        /// </summary>
        public Point3d PointAtNormalizedLength(double length)
        {
            double left = GetLength() * length;
            foreach (var chord in Chords(Sample()))
            {
                double size = chord.From.DistanceTo(chord.To);
                if (left <= size && size > 0) return chord.From + ((chord.To - chord.From) * (left / size));
                left -= size;
            }

            return PointAtEnd;
        }

        public bool IsInPlane(Plane plane, double tolerance) => Sample().All(p => Math.Abs(plane.DistanceTo(p)) <= tolerance);

        public bool IsLinear(double tolerance)
        {
            var points = Sample();
            Point3d a = points[0], b = points[^1];
            var along = (b - a).Unit();
            return !IsClosed && points.All(p => Vector3d.CrossProduct(p - a, along).Length <= tolerance);
        }

        /// <summary>True for a curve made of straight pieces only, with the points they run through.</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            var pieces = Explode();
            polyline = new Polyline(pieces.OfType<LineCurve>().Select(p => p.PointAtStart));
            polyline.Add(PointAtEnd);
            return pieces.All(p => p is LineCurve);
        }

        public virtual bool TryGetArc(out Arc arc, double tolerance)
        {
            // The base class always answers false and the tolerance is never read, unlike Rhino,
            // which also accepts other curves, such as a polycurve, that match an arc within the
            // tolerance.
            arc = default;
            return false;
        }

        /// <summary>The curve's lines and arcs, as they are.</summary>
        public PolyCurve ToArcsAndLines(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            // The tolerances and lengths are ignored and the curve is only exploded, unlike Rhino,
            // which approximates any curve by arcs and lines within them.
            var result = new PolyCurve();
            foreach (var piece in Explode()) result.Append(piece);
            return result;
        }

        public virtual Curve[] Explode() => new[] { DuplicateCurve() };

        /// <summary>The pieces left of a closed curve once the others are cut away.</summary>
        public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance)
        {
            static PathsD Paths(IEnumerable<Curve> curves) =>
                new(curves.Select(c => new PathD(c.Sample().Select(p => new PointD(p.X, p.Y)))));
            var z = curveA.PointAtStart.Z;
            // Clipper works on the sampled points, so the pieces are always polylines even where
            // the input had arcs, and the tolerance argument is ignored, unlike Rhino, which
            // returns curves that follow the inputs.
            var pieces = Clipper.Difference(Paths(new[] { curveA }), Paths(subtractors), FillRule.NonZero, 6);
            return pieces.Select(path => (Curve)new PolylineCurve(
                path.Append(path[0]).Select(p => new Point3d(p.x, p.y, z)))).ToArray();
        }

        /// <summary>A point-in-polygon test of each curve's points against the other curve.</summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane plane, double tolerance)
        {
            // The tolerance argument is ignored here.
            var a = curveA.Sample();
            var b = curveB.Sample();
            int aInB = a.Count(p => Inside(p, b, plane)), bInA = b.Count(p => Inside(p, a, plane));
            if (aInB == a.Count) return RegionContainment.MeInsideOther;
            if (bInA == b.Count) return RegionContainment.OtherInsideMe;
            return aInB == 0 && bInA == 0 ? RegionContainment.Disjoint : RegionContainment.MutualIntersection;
        }

        private static bool Inside(Point3d point, List<Point3d> polygon, Plane plane)
        {
            plane.ClosestParameter(point, out double x, out double y);
            bool inside = false;
            foreach (var (from, to) in Chords(polygon))
            {
                plane.ClosestParameter(from, out double x0, out double y0);
                plane.ClosestParameter(to, out double x1, out double y1);
                if ((y0 > y) != (y1 > y) && x < x0 + ((y - y0) / (y1 - y0) * (x1 - x0))) inside = !inside;
            }

            return inside;
        }

        internal static IEnumerable<(Point3d From, Point3d To)> Chords(List<Point3d> points) =>
            points.Zip(points.Skip(1));
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to)
        {
            Line = new Line(from, to);
        }

        public Line Line { get; private set; }

        public override Interval Domain => new(0, 1);

        public override Point3d PointAt(double t) => Line.From + ((Line.To - Line.From) * t);

        public override Curve DuplicateCurve() => new LineCurve(Line.From, Line.To);

        internal override List<Point3d> Sample() => new() { Line.From, Line.To };

        public override bool Transform(Transform xform)
        {
            Line = new Line(xform * Line.From, xform * Line.To);
            return true;
        }
    }

    public class PolylineCurve : Curve
    {
        private List<Point3d> _points;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _points = points.ToList();
        }

        public override Interval Domain => new(0, _points.Count - 1);

        public override Point3d PointAt(double t)
        {
            int i = Math.Clamp((int)Math.Floor(t), 0, _points.Count - 2);
            return _points[i] + ((_points[i + 1] - _points[i]) * (t - i));
        }

        public override Curve DuplicateCurve() => new PolylineCurve(_points);

        internal override List<Point3d> Sample() => _points.ToList();

        public override Curve[] Explode() =>
            Chords(_points).Select(c => (Curve)new LineCurve(c.From, c.To)).ToArray();

        public override bool Transform(Transform xform)
        {
            _points = _points.Select(p => xform * p).ToList();
            return true;
        }
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc)
        {
            Arc = arc;
        }

        public Arc Arc { get; private set; }

        public override Interval Domain => new(0, Arc.Angle);

        public override bool IsClosed => Arc.IsCircle;

        public override Point3d PointAt(double t) => Arc.PointAt(t);

        public override Curve DuplicateCurve() => new ArcCurve(Arc);

        internal override List<Point3d> Sample()
        {
            // About 256 chords a full turn.
            int n = Math.Max(2, (int)Math.Ceiling(Arc.Angle / (Math.PI / 128)));
            return Enumerable.Range(0, n + 1).Select(i => Arc.PointAt(Arc.Angle * i / n)).ToList();
        }

        public override bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = Arc;
            return true;
        }

        public override bool Transform(Transform xform)
        {
            var p = Arc.Plane;
            var origin = xform * p.Origin;
            var x = (xform * (p.Origin + p.XAxis)) - origin;
            var y = (xform * (p.Origin + p.YAxis)) - origin;
            Arc = new Arc(new Plane(origin, x, y), Arc.Radius * x.Length, Arc.Angle);
            return true;
        }
    }

    /// <summary>Curves joined end to start.</summary>
    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segments = new();

        public int SegmentCount => _segments.Count;

        public Curve? SegmentCurve(int index) => index >= 0 && index < _segments.Count ? _segments[index] : null;

        public void Append(Arc arc) => _segments.Add(new ArcCurve(arc));

        public void Append(Line line) => _segments.Add(new LineCurve(line.From, line.To));

        public void Append(Curve curve) => _segments.AddRange(curve.Explode());

        public override Interval Domain => new(0, _segments.Sum(s => s.Domain.T1 - s.Domain.T0));

        public override Point3d PointAt(double t)
        {
            foreach (var segment in _segments)
            {
                double length = segment.Domain.T1 - segment.Domain.T0;
                if (t <= length || segment == _segments[^1]) return segment.PointAt(segment.Domain.T0 + Math.Min(t, length));
                t -= length;
            }

            throw new InvalidOperationException("Empty polycurve.");
        }

        public override Curve DuplicateCurve()
        {
            var copy = new PolyCurve();
            foreach (var segment in _segments) copy.Append(segment);
            return copy;
        }

        internal override List<Point3d> Sample() =>
            _segments.SelectMany((s, i) => s.Sample().Skip(i == 0 ? 0 : 1)).ToList();

        public override Curve[] Explode() => _segments.Select(s => s.DuplicateCurve()).ToArray();

        public override bool Transform(Transform xform) => _segments.All(s => s.Transform(xform));
    }

    /// <summary>A hatched region: its outer and inner loops, pattern, rotation, scale and base point.</summary>
    public class Hatch : GeometryBase
    {
        private readonly List<Curve> _outer;
        private readonly List<Curve> _inner;

        private Hatch(List<Curve> outer, List<Curve> inner, int patternIndex, double rotation, double scale)
        {
            _outer = outer;
            _inner = inner;
            PatternIndex = patternIndex;
            PatternRotation = rotation;
            PatternScale = scale;
        }

        public int PatternIndex { get; }
        public double PatternRotation { get; }
        public double PatternScale { get; }
        public Point3d BasePoint { get; set; }

        /// <summary>A hatch of the closed outer curve with the inner curves as holes; null for an open outer curve.</summary>
        public static Hatch? Create(Plane plane, Curve outer, IEnumerable<Curve> inner, int patternIndex, double rotation, double scale) =>
            outer.IsClosed
                ? new Hatch(new List<Curve> { outer.DuplicateCurve() }, inner.Select(c => c.DuplicateCurve()).ToList(), patternIndex, rotation, scale)
                : null;

        /// <summary>
        /// The hatch's own curve objects are returned, so transforming them changes the hatch too,
        /// unlike Rhino, which returns new curves.
        /// </summary>
        public Curve[] Get3dCurves(bool outer) => (outer ? _outer : _inner).ToArray();

        public override bool Transform(Transform xform)
        {
            BasePoint = xform * BasePoint;
            return _outer.Concat(_inner).All(c => c.Transform(xform));
        }

        public override BoundingBox GetBoundingBox(bool accurate) => _outer[0].GetBoundingBox(accurate);
    }

    /// <summary>A block instance: which definition, and where it is placed.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(int definitionIndex, Transform xform)
        {
            DefinitionIndex = definitionIndex;
            Xform = xform;
        }

        public int DefinitionIndex { get; }
        public Transform Xform { get; private set; }

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // The box holds only the insertion point, unlike Rhino, which bounds the block's
            // geometry.
            var at = Xform * Point3d.Origin;
            return new BoundingBox(new[] { at });
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; init; }
        public Point3d PointB { get; init; }
    }

    public class CurveIntersections : List<IntersectionEvent>
    {
    }

    public static class Intersection
    {
        /// <summary>Where pieces of the curve that are not neighbours come within the tolerance of each other.</summary>
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            var chords = Curve.Chords(curve.Sample()).ToList();
            int n = chords.Count;
            var events = new CurveIntersections();
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 2; j < n; j++)
                {
                    if (curve.IsClosed && i == 0 && j == n - 1) continue;
                    var (a, b) = Closest(chords[i].From, chords[i].To, chords[j].From, chords[j].To);
                    if (a.DistanceTo(b) <= tolerance) events.Add(new IntersectionEvent { PointA = a, PointB = b });
                }
            }

            return events;
        }

        /// <summary>The closest points of two segments.</summary>
        private static (Point3d, Point3d) Closest(Point3d p1, Point3d q1, Point3d p2, Point3d q2)
        {
            Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1 * d1, e = d2 * d2, f = d2 * r, c = d1 * r, b = d1 * d2;
            double denominator = (a * e) - (b * b);
            double s = denominator > 1e-12 ? Math.Clamp(((b * f) - (c * e)) / denominator, 0, 1) : 0;
            double t = e > 0 ? ((b * s) + f) / e : 0;
            if (t < 0 || t > 1)
            {
                t = Math.Clamp(t, 0, 1);
                s = a > 0 ? Math.Clamp(((t * b) - c) / a, 0, 1) : 0;
            }

            return (p1 + (d1 * s), p2 + (d2 * t));
        }
    }
}
