using Rhino;
using Rhino.DocObjects;
using WallAssembly.Plugin;
using WallAssembly.Plugin.Output;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WallAssembly.Tests;

/// <summary>Loads the plug-in as the example host does, with its user folder in a temporary folder.</summary>
internal sealed class Host : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _out = new();

    public Host(string? folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("wa-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Console.SetOut(_out);
        new WallAssemblyPlugin().Load();
        RhinoApp.Start(Doc, new WallAssemblyCommand(), new WallAssemblyEditTypesCommand());
    }

    public string Folder { get; }

    public RhinoDoc Doc { get; } = RhinoDoc.CreateHeadless(null);

    public string Output => _out.ToString();

    /// <summary>Runs a macro and returns what it printed.</summary>
    public string Run(string script)
    {
        int start = _out.GetStringBuilder().Length;
        RhinoApp.RunScript(script, false);
        return _out.ToString()[start..];
    }

    /// <summary>Runs a command that adds a curve and returns the curve's number.</summary>
    public string Add(string script) => System.Text.RegularExpressions.Regex.Match(Run(script), @"Added curve (\d+)").Groups[1].Value;

    public List<RhinoObject> Role(string role) =>
        Doc.Objects.Where(o => o.Attributes.GetUserString(WallWriter.KeyRole) == role).ToList();

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}
