namespace WallAssembly.Core.Data;

/// <summary>
/// Thrown when a wall types file cannot be used; the message lists every problem, one a line.
/// </summary>
public sealed class WallTypeLoadException : Exception
{
    public WallTypeLoadException(IEnumerable<string> problems)
        : base(string.Join(Environment.NewLine, problems))
    {
    }
}
