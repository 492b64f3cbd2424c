// Stands in for Rhino's RhinoCommon (the document, its tables and object attributes): only the
// members the plug-in and its host call, kept in memory. Not Rhino's code.
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem
    {
        Inches,
        Millimeters,
        Feet,
    }

    public static class RhinoMath
    {
        /// <summary>The factor that turns a length in the first unit into the second.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);

        public static double ToRadians(double degrees) => degrees * Math.PI / 180;

        private static double Meters(UnitSystem unit) => unit switch
        {
            UnitSystem.Millimeters => 0.001,
            UnitSystem.Feet => 0.3048,
            _ => 0.0254,
        };
    }

    /// <summary>A document held in memory, with no file and no window.</summary>
    public class RhinoDoc
    {
        private RhinoDoc()
        {
            Layers.Add(new Layer { Name = "Default" });
        }

        /// <summary>
        /// The template name is ignored, so every document starts the same way. Rhino builds the
        /// new headless document from that template file.
        /// </summary>
        public static RhinoDoc CreateHeadless(string? templateFileName) => new();

        public static RhinoDoc? ActiveDoc { get; internal set; }

        public ObjectTable Objects { get; } = new();
        public LayerTable Layers { get; } = new();
        public HatchPatternTable HatchPatterns { get; } = new();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new();
        public GroupTable Groups { get; } = new();
        public ViewTable Views { get; } = new();
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Inches;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;

        public ObjectAttributes CreateDefaultAttributes() => new() { LayerIndex = Layers.CurrentLayerIndex };
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new();
    }

    public class RhinoViewport
    {
        /// <summary>
        /// This always gives the world XY plane. Rhino returns the viewport's own construction
        /// plane, which can be set to any plane.
        /// </summary>
        public Plane ConstructionPlane() => Plane.WorldXY;
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType
    {
        None = 0,
        Curve = 4,
    }

    public enum ObjectColorSource { ColorFromLayer, ColorFromParent }
    public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromParent }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromParent }
    public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromParent }

    public class ObjectAttributes
    {
        private readonly Dictionary<string, string> _userStrings = new();

        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public ObjectLinetypeSource LinetypeSource { get; set; }

        public bool SetUserString(string key, string value)
        {
            _userStrings[key] = value;
            return true;
        }

        public string? GetUserString(string key) => _userStrings.GetValueOrDefault(key);

        internal IEnumerable<KeyValuePair<string, string>> UserStrings => _userStrings;
    }

    /// <summary>An object in the document; its number is how the command line names it.</summary>
    public class RhinoObject
    {
        internal RhinoObject(int number, GeometryBase geometry, ObjectAttributes attributes)
        {
            Number = number;
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    public class ObjRef
    {
        internal ObjRef(RhinoObject target) => Object = target;

        public RhinoObject Object { get; }

        public Curve? Curve() => Object.Geometry as Curve;
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new();
        private int _lastNumber;

        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            var added = new RhinoObject(++_lastNumber, geometry, attributes ?? new ObjectAttributes());
            _objects.Add(added);
            return added.Id;
        }

        public Guid AddCurve(Curve curve) => Add(curve, null);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) =>
            Add(new InstanceReferenceGeometry(instanceDefinitionIndex, instanceXform), attributes);

        public bool Delete(ObjRef objref, bool quiet) => _objects.Remove(objref.Object);

        /// <summary>
        /// Nothing is unselected here and the count is always 0. Rhino clears the selection and
        /// returns how many objects it unselected.
        /// </summary>
        public int UnselectAll() => 0;

        public RhinoObject? FindByNumber(int number) => _objects.Find(o => o.Number == number);

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Layer
    {
        public const string NamePathSeparator = "::";

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        public System.Drawing.Color Color { get; set; }
        public double PlotWeight { get; set; }
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; }
        public string FullPath { get; internal set; } = "";
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new();

        public Layer this[int index] => _layers[index];

        public int Count => _layers.Count;

        /// <summary>
        /// This is fixed at 0, the "Default" layer the constructor adds, so new default attributes
        /// always land there. In Rhino the current layer can be changed.
        /// </summary>
        public int CurrentLayerIndex => 0;

        public int Add(Layer layer)
        {
            var parent = _layers.Find(l => l.Id == layer.ParentLayerId);
            layer.FullPath = parent is null ? layer.Name : parent.FullPath + Layer.NamePathSeparator + layer.Name;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            _layers.Find(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase))?.Index ?? notFoundReturnValue;

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class HatchPattern
    {
        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        /// <summary>
        /// This is always false here. In Rhino a pattern that has been deleted from the table
        /// reports true.
        /// </summary>
        public bool IsDeleted => false;

        /// <summary>The patterns of a .pat file, by the names on their '*' lines.</summary>
        public static HatchPattern[] ReadFromFile(string filename, bool quiet) =>
            File.ReadLines(filename)
                .Where(l => l.StartsWith('*'))
                .Select(l => new HatchPattern { Name = l[1..].Split(',')[0].Trim() })
                .ToArray();

        public static class Defaults
        {
            public static HatchPattern Solid => new() { Name = "Solid" };
            public static HatchPattern Hatch1 => new() { Name = "Hatch1" };
            public static HatchPattern Hatch2 => new() { Name = "Hatch2" };
            public static HatchPattern Hatch3 => new() { Name = "Hatch3" };
            public static HatchPattern Dash => new() { Name = "Dash" };
            public static HatchPattern Grid => new() { Name = "Grid" };
            public static HatchPattern Grid60 => new() { Name = "Grid60" };
            public static HatchPattern Plus => new() { Name = "Plus" };
            public static HatchPattern Squares => new() { Name = "Squares" };
        }
    }

    public class HatchPatternTable : IEnumerable<HatchPattern>
    {
        private readonly List<HatchPattern> _patterns = new();

        public HatchPattern this[int index] => _patterns[index];

        public HatchPattern? FindName(string name) =>
            _patterns.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(HatchPattern pattern)
        {
            pattern.Index = _patterns.Count;
            _patterns.Add(pattern);
            return pattern.Index;
        }

        public IEnumerator<HatchPattern> GetEnumerator() => _patterns.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinition
    {
        internal InstanceDefinition(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }
        /// <summary>
        /// This is always false here. In Rhino a block definition that has been deleted from the
        /// table reports true.
        /// </summary>
        public bool IsDeleted => false;
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly List<InstanceDefinition> _definitions = new();

        public InstanceDefinition this[int index] => _definitions[index];

        public int Count => _definitions.Count;

        public InstanceDefinition? Find(string instanceDefinitionName) =>
            _definitions.Find(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only the name is kept; the description, base point, geometry and attributes are dropped.
        /// Rhino stores the geometry and attributes in the block definition.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry,
            IEnumerable<ObjectAttributes> attributes)
        {
            _definitions.Add(new InstanceDefinition(name, _definitions.Count));
            return _definitions.Count - 1;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        private readonly List<Guid[]> _groups = new();

        public int Count => _groups.Count;

        public int Add(IEnumerable<Guid> objectIds)
        {
            _groups.Add(objectIds.ToArray());
            return _groups.Count - 1;
        }

        public Guid[] GroupMembers(int groupIndex) => _groups[groupIndex];
    }

    public class ViewTable
    {
        public RhinoView? ActiveView { get; } = new();

        /// <summary>
        /// Nothing is drawn here. Rhino redraws the document's views.
        /// </summary>
        public void Redraw()
        {
        }
    }
}
