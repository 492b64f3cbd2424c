/*
 * Holds a closed chain of segments and derives its area by summing each segment's area term.
 */
using System.Collections.Generic;

namespace WallAssembly.Core.Geometry;

/// <summary>A closed region of segments chained end-to-start.</summary>
public sealed class Loop
{
    public Loop(IReadOnlyList<Segment2> segments)
    {
        Segments = segments;
    }

    public IReadOnlyList<Segment2> Segments { get; }

    /// <summary>Positive when counter-clockwise.</summary>
    public double SignedArea
    {
        get
        {
            double total = 0;
            foreach (var segment in Segments)
            {
                // Arc terms include their circular segment, so arc sides are counted along the
                // curve, not the chord.
                total += segment.AreaTerm;
            }

            return total;
        }
    }

    public double Area => System.Math.Abs(SignedArea);

    /// <summary>The loop's vertices (each segment's start).</summary>
    public IEnumerable<Vec2> Vertices
    {
        get
        {
            foreach (var segment in Segments)
            {
                // Each end equals the next start, so vertices are not repeated.
                yield return segment.Start;
            }
        }
    }
}
