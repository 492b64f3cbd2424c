using System;

namespace WallAssembly.Core.Geometry;

/// <summary>
/// Thrown when a wall's geometry cannot be built, such as a degenerate arc.
/// </summary>
public sealed class WallGeometryException : Exception
{
    /// <summary>
    /// Carries only a message; there is no inner exception.
    /// </summary>
    public WallGeometryException(string message)
        : base(message)
    {
    }
}
