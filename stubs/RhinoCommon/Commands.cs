// Stands in for Rhino's RhinoCommon (plug-ins, commands, settings and the command line) and for the
// few Rhino commands that give the plug-in curves and show its results. Only what the plug-in and
// its host call; the command line reads words from scripts or typed lines, as a Rhino macro does.
// Not Rhino's code.
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino
{
    public class PersistentSettings
    {
        /// <summary>
        /// Values live only in this in-memory dictionary and are gone when the process ends, unlike
        /// Rhino, which saves plug-in settings and reads them back in the next session.
        /// </summary>
        private readonly Dictionary<string, string> _values = new();

        public string GetString(string key, string defaultValue) => _values.GetValueOrDefault(key, defaultValue);

        public void SetString(string key, string value) => _values[key] = value;

        public bool GetBool(string key, bool defaultValue) =>
            _values.TryGetValue(key, out var value) ? bool.Parse(value) : defaultValue;

        public void SetBool(string key, bool value) => _values[key] = value.ToString();
    }

    /// <summary>Rhino's command line: words from scripts or typed lines answer the prompts in turn.</summary>
    public static class RhinoApp
    {
        private static readonly Queue<string> Words = new();
        private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
        private static TextReader? _input;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Makes the document active and offers the plug-in's commands beside Rhino's own.</summary>
        public static void Start(RhinoDoc doc, params Command[] commands)
        {
            RhinoDoc.ActiveDoc = doc;
            Commands.Clear();
            foreach (var command in BuiltInCommand.All.Concat(commands)) Commands[command.EnglishName] = command;
        }

        /// <summary>Runs the words of a macro; a prompt left without words is cancelled.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // The echo argument is ignored, because Next prints every word it hands to a prompt
            // either way.
            Enqueue(script);
            while (Words.Count > 0) RunCommand(Words.Dequeue());
            return true;
        }

        /// <summary>Reads commands typed on the input until Exit or its end.</summary>
        public static void RunCommandLine(TextReader input)
        {
            _input = input;
            while (Next("Command") is { } name && !name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                RunCommand(name);
            _input = null;
        }

        /// <summary>The next word for a prompt: a typed line is read when the words run out; null at the end.</summary>
        internal static string? Next(string prompt)
        {
            if (Words.Count == 0)
            {
                if (_input is null) return null;
                Console.Write(prompt + ": ");
                string? line = _input.ReadLine();
                if (Console.IsInputRedirected) Console.WriteLine(line);
                if (line is null) return null;
                Enqueue(line);
                return Words.Dequeue();
            }

            string word = Words.Dequeue();
            Console.WriteLine($"{prompt}: {word}");
            return word;
        }

        private static void Enqueue(string line)
        {
            var words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words.Length == 0 ? new[] { "Enter" } : words) Words.Enqueue(word);
        }

        private static void RunCommand(string name)
        {
            if (!Commands.TryGetValue(name, out var command))
            {
                WriteLine($"Unknown command: {name}");
                return;
            }

            try
            {
                command.Run(RhinoDoc.ActiveDoc!);
            }
            catch (Exception ex)
            {
                WriteLine($"{name} failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Rhino's own commands that make curves and list the document.</summary>
    internal sealed class BuiltInCommand : Command
    {
        private readonly string _name;
        private readonly Func<RhinoDoc, Result> _run;

        private BuiltInCommand(string name, Func<RhinoDoc, Result> run)
        {
            _name = name;
            _run = run;
        }

        public static IEnumerable<Command> All => new[]
        {
            new BuiltInCommand("Polyline", Polyline),
            new BuiltInCommand("Arc", Arc),
            new BuiltInCommand("Circle", Circle),
            new BuiltInCommand("Join", Join),
            new BuiltInCommand("Units", Units),
            new BuiltInCommand("List", List),
        };

        public override string EnglishName => _name;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => _run(doc);

        private static Result Polyline(RhinoDoc doc)
        {
            var points = new List<Point3d>();
            var get = new GetPoint();
            while (true)
            {
                get.SetCommandPrompt(points.Count == 0 ? "Start of polyline" : "Next point of polyline");
                get.ClearCommandOptions();
                if (points.Count > 2) get.AddOption("Close");
                var result = get.Get();
                if (result == GetResult.Point) points.Add(get.Point());
                else if (result == GetResult.Option) points.Add(points[0]);
                else if (result != GetResult.Nothing || points.Count < 2) return Result.Cancel;
                if (result != GetResult.Point) return Added(doc, new PolylineCurve(points));
            }
        }

        private static Result Arc(RhinoDoc doc)
        {
            var points = new List<Point3d>();
            foreach (var prompt in new[] { "Start of arc", "Point on arc", "End of arc" })
            {
                var get = new GetPoint();
                get.SetCommandPrompt(prompt);
                if (get.Get() != GetResult.Point) return Result.Cancel;
                points.Add(get.Point());
            }

            return Added(doc, new ArcCurve(new Arc(points[0], points[1], points[2])));
        }

        private static Result Circle(RhinoDoc doc)
        {
            var get = new GetPoint();
            get.SetCommandPrompt("Center of circle");
            if (get.Get() != GetResult.Point) return Result.Cancel;
            if (!double.TryParse(RhinoApp.Next("Radius"), NumberStyles.Float, CultureInfo.InvariantCulture, out double radius) || radius <= 0)
                return Result.Cancel;
            var plane = Plane.WorldXY;
            plane.Origin = get.Point();
            return Added(doc, new ArcCurve(new Arc(plane, radius, 2 * Math.PI)));
        }

        /// <summary>Joins the picked curves, in the order picked, each starting where the one before ends.</summary>
        private static Result Join(RhinoDoc doc)
        {
            var get = new GetObject { GeometryFilter = ObjectType.Curve };
            get.SetCommandPrompt("Select objects to join");
            if (get.GetMultiple(2, 0) != GetResult.Object) return Result.Cancel;
            var joined = new PolyCurve();
            foreach (var picked in get.Objects())
            {
                var curve = picked.Curve()!;
                // Curves must be picked in order, each starting within the tolerance of where the
                // one before ends, unlike Rhino's Join, which finds the order and reverses curves
                // as needed.
                if (joined.SegmentCount > 0 && joined.PointAtEnd.DistanceTo(curve.PointAtStart) > doc.ModelAbsoluteTolerance)
                {
                    RhinoApp.WriteLine($"Curve {picked.Object.Number} does not start where the one before ends; nothing joined.");
                    return Result.Failure;
                }

                joined.Append(curve);
            }

            foreach (var picked in get.Objects()) doc.Objects.Delete(picked, true);
            return Added(doc, joined);
        }

        private static Result Units(RhinoDoc doc)
        {
            if (!Enum.TryParse(RhinoApp.Next($"Model units <{doc.ModelUnitSystem}> ( Inches  Millimeters  Feet )"), true, out UnitSystem unit))
                return Result.Cancel;
            // Only the setting changes and no object is scaled, unlike Rhino's Units command,
            // which asks whether to scale the model.
            doc.ModelUnitSystem = unit;
            RhinoApp.WriteLine($"Model units: {unit}");
            return Result.Success;
        }

        private static Result List(RhinoDoc doc)
        {
            foreach (var o in doc.Objects)
            {
                var strings = o.Attributes.UserStrings.Where(s => s.Key.StartsWith("WallAssembly.")).Select(s => $" {s.Key[13..]}={s.Value}");
                string shape = o.Geometry switch
                {
                    LineCurve or PolylineCurve when ((Curve)o.Geometry).Sample().Count <= 8 => string.Join(" ", ((Curve)o.Geometry).Sample()),
                    Hatch hatch => $"pattern {doc.HatchPatterns[hatch.PatternIndex].Name}, {hatch.GetBoundingBox(true)}",
                    InstanceReferenceGeometry block => $"block {doc.InstanceDefinitions[block.DefinitionIndex].Name} at {block.Xform * Point3d.Origin}",
                    _ => o.Geometry.GetBoundingBox(true).ToString(),
                };
                RhinoApp.WriteLine($"{o.Number}: {o.Geometry.GetType().Name} on {doc.Layers[o.Attributes.LayerIndex].FullPath}{string.Concat(strings)}: {shape}");
            }

            RhinoApp.WriteLine($"{doc.Objects.Count()} objects, {doc.Layers.Count} layers, {doc.InstanceDefinitions.Count} block definitions, {doc.Groups.Count} groups.");
            return Result.Success;
        }

        private static Result Added(RhinoDoc doc, Curve curve)
        {
            doc.Objects.AddCurve(curve);
            RhinoApp.WriteLine($"Added curve {doc.Objects.Last().Number}.");
            return Result.Success;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog,
        ErrorNoDialog,
    }

    public abstract class PlugIn
    {
        public PersistentSettings Settings { get; } = new();

        /// <summary>Loads the plug-in as Rhino does: calls OnLoad and prints any message it gives.</summary>
        public LoadReturnCode Load()
        {
            string message = "";
            var code = OnLoad(ref message);
            if (message.Length > 0) RhinoApp.WriteLine(message);
            return code;
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success,
        Cancel,
        Nothing,
        Failure,
    }

    public enum RunMode
    {
        Interactive,
        Scripted,
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        /// <summary>Runs the command as Rhino's command line does.</summary>
        public Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);

        /// <summary>
        /// Run always passes RunMode.Interactive, even for words from a script, unlike Rhino, which
        /// passes Scripted when a command is started with a leading hyphen.
        /// </summary>
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}
