// Stands in for Rhino's RhinoCommon (getters, command-line options, the display and file dialogs):
// only the members the plug-in and its host call. Every prompt reads words from the stand-in's
// command line, as a Rhino macro does. Not Rhino's code.
using System.Drawing;
using System.Globalization;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult,
        Cancel,
        Nothing,
        Option,
        Point,
        Object,
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            Values = new[] { offValue, onValue };
        }

        public bool CurrentValue { get; set; }

        internal string[] Values { get; }
    }

    public class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName)
        {
            Index = index;
            EnglishName = englishName;
        }

        public int Index { get; }
        public string EnglishName { get; }
        public int CurrentListOptionIndex { get; internal set; }
        internal string[]? Values { get; init; }
        internal OptionToggle? Toggle { get; init; }

        /// <summary>A name Rhino takes as an option value: a letter, then letters, digits or underscores.</summary>
        public static bool IsValidOptionValueName(string name) =>
            name.Length > 0 && char.IsLetter(name[0]) && name.All(c => char.IsLetterOrDigit(c) || c == '_');

        internal string[]? Choices => Values ?? Toggle?.Values;

        internal int Current => Toggle is null ? CurrentListOptionIndex : Toggle.CurrentValue ? 1 : 0;

        public override string ToString() => Choices is null ? EnglishName : $"{EnglishName}={Choices[Current]}";

        /// <summary>Takes "Name" (toggles or steps to the next value) or "Name=Value".</summary>
        internal bool Take(string? value)
        {
            if (Choices is null) return value is null;
            int index = value is null
                ? (Current + 1) % Choices.Length
                : Array.FindIndex(Choices, c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return false;
            if (Toggle is null) CurrentListOptionIndex = index;
            else Toggle.CurrentValue = index == 1;
            return true;
        }
    }

    public abstract class GetBaseClass
    {
        private readonly List<CommandLineOption> _options = new();
        private string _prompt = "";
        private CommandLineOption? _option;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;

        public void ClearCommandOptions() => _options.Clear();

        public int AddOption(string englishName) => Add(new CommandLineOption(_options.Count + 1, englishName));

        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
            Add(new CommandLineOption(_options.Count + 1, englishOptionName)
            {
                Values = listValues.ToArray(),
                CurrentListOptionIndex = listCurrentIndex,
            });

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) =>
            Add(new CommandLineOption(_options.Count + 1, englishName) { Toggle = toggleValue });

        public CommandLineOption? Option() => _option;

        private int Add(CommandLineOption option)
        {
            _options.Add(option);
            return option.Index;
        }

        /// <summary>
        /// Reads words until one answers the prompt: an option, Enter, Cancel, or a word the answer
        /// takes (null: not understood; NoResult: taken, read on).
        /// </summary>
        internal GetResult Read(Func<string, GetResult?> answer)
        {
            _option = null;
            while (true)
            {
                string options = _options.Count == 0 ? "" : $" ( {string.Join("  ", _options)} )";
                string? word = RhinoApp.Next(_prompt + options);
                if (word is null || word.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return GetResult.Cancel;
                if (word.Equals("Enter", StringComparison.OrdinalIgnoreCase)) return GetResult.Nothing;

                var parts = word.Split('=', 2);
                _option = _options.Find(o => o.EnglishName.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
                if (_option is not null && _option.Take(parts.Length > 1 ? parts[1] : null)) return GetResult.Option;
                _option = null;

                var result = answer(word);
                if (result is null) RhinoApp.WriteLine($"Unknown option or input: {word}");
                else if (result != GetResult.NoResult) return result.Value;
            }
        }
    }

    /// <summary>Picks objects by their numbers, as List shows them, or All.</summary>
    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _picked = new();

        public ObjectType GeometryFilter { get; set; }
        /// <summary>
        /// Both flags are only stored and Pick never reads them. In Rhino they allow picking parts
        /// of objects and picking a whole group through one member.
        /// </summary>
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var objects = RhinoDoc.ActiveDoc!.Objects;
            var result = Read(word =>
            {
                if (word.Equals("All", StringComparison.OrdinalIgnoreCase))
                    foreach (var o in objects) Pick(o);
                else if (int.TryParse(word, out int number) && objects.FindByNumber(number) is { } found) Pick(found);
                else return null;
                return maximumNumber > 0 && _picked.Count >= maximumNumber ? GetResult.Object : GetResult.NoResult;
            });
            return result == GetResult.Nothing && _picked.Count >= Math.Max(1, minimumNumber) ? GetResult.Object : result;
        }

        public ObjRef[] Objects() => _picked.ToArray();

        private void Pick(RhinoObject target)
        {
            // Only the Curve filter is checked, so any other filter value lets every object
            // through. Rhino keeps only objects of the types the filter's flags name.
            if ((GeometryFilter != ObjectType.Curve || target.Geometry is Curve) && _picked.All(p => p.Object != target))
                _picked.Add(new ObjRef(target));
        }
    }

    /// <summary>Takes a point typed as x,y or x,y,z, and draws the dynamic preview there once.</summary>
    public class GetPoint : GetBaseClass
    {
        private Point3d _point;
        private Plane? _plane;

        /// <summary>
        /// The elevator flag is ignored. The plane is only stored here, and Get projects each typed
        /// point onto it.
        /// </summary>
        public bool Constrain(Plane plane, bool allowElevator)
        {
            _plane = plane;
            return true;
        }

        public GetResult Get() => Read(word =>
        {
            var numbers = word.Split(',').Select(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (double?)null).ToList();
            if (numbers.Count is < 2 or > 3 || numbers.Any(n => n is null)) return null;
            _point = new Point3d(numbers[0]!.Value, numbers[1]!.Value, numbers.Count == 3 ? numbers[2]!.Value : 0);
            if (_plane is { } plane)
            {
                plane.ClosestParameter(_point, out double u, out double v);
                _point = plane.PointAt(u, v);
            }

            var e = new GetPointDrawEventArgs(_point);
            OnDynamicDraw(e);
            e.Display.Report();
            return GetResult.Point;
        });

        public Point3d Point() => _point;

        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e)
        {
        }
    }

    public class GetOption : GetBaseClass
    {
        private bool _acceptNothing;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;

        public GetResult Get()
        {
            var result = Read(_ => null);
            return result == GetResult.Nothing && !_acceptNothing ? GetResult.Cancel : result;
        }
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(Point3d currentPoint) => CurrentPoint = currentPoint;

        public DisplayPipeline Display { get; } = new();
        public Point3d CurrentPoint { get; }
    }
}

namespace Rhino.Display
{
    /// <summary>Counts what is drawn and prints it as one line.</summary>
    public class DisplayPipeline
    {
        private readonly List<string> _dots = new();
        private readonly List<string> _texts = new();
        private int _curves;

        public void DrawCurve(Curve curve, Color color) => _curves++;

        public void DrawCurve(Curve curve, Color color, int thickness) => _curves++;

        public void DrawDot(Point3d point, string text, Color dotColor, Color textColor) => _dots.Add(text);

        public void Draw2dText(string text, Color color, Point3d worldLocation, bool middleJustified, int height) =>
            _texts.Add(text.Replace(Environment.NewLine, " / ").Replace("\n", " / "));

        internal void Report()
        {
            if (_curves == 0 && _dots.Count == 0 && _texts.Count == 0) return;
            RhinoApp.WriteLine($"Preview: {_curves} curves, dots [{string.Join(", ", _dots)}]"
                               + (_texts.Count > 0 ? $", text \"{string.Join(" / ", _texts)}\"" : ""));
        }
    }
}

namespace Rhino.UI
{
    /// <summary>Asks for a file name on the command line.</summary>
    public class OpenFileDialog
    {
        public string Filter { get; set; } = "";
        public string Title { get; set; } = "";
        public string FileName { get; set; } = "";

        /// <summary>
        /// The Filter is ignored and any word but Cancel or Enter is taken as the file name,
        /// whether or not the file exists. Rhino's dialog shows only files that match the filter.
        /// </summary>
        public bool ShowOpenDialog()
        {
            string? word = RhinoApp.Next($"{Title} (file name)");
            if (word is null || word is "Cancel" or "Enter") return false;
            FileName = word;
            return true;
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>
        /// This is always null here. Rhino returns its main window.
        /// </summary>
        public static Eto.Forms.Window? MainWindow => null;
    }
}
