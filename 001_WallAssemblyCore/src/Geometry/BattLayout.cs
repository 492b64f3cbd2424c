/*
 * Fills a batt layer with wave curves. The wall's offset centerline is split into runs, each run
 * is cut into cells between stud stations, and each cell gets one polyline. Cells returns
 * distances along the run, and Wave maps them to points through the run's Frame, offsetting each
 * point across the wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WallAssembly.Core.Model;

namespace WallAssembly.Core.Geometry;

/// <summary>
/// Batt insulation drawn as looping fill curves along the wall.
/// </summary>
public static class BattLayout
{
    /// <summary>The polylines of the batt's filling curves, in document coordinates.</summary>
    public static List<List<Vec2>> Layout(WallPath path, double centerOffset, double thickness, double period,
        double amplitude, double loop, double studWidth, double studSpacing, double angleTolerance)
    {
        var lines = new List<List<Vec2>>();
        double wavelength = period * thickness;
        if (thickness <= 0 || wavelength <= 0)
        {
            return lines;
        }

        // Amplitude 0.8 on a thickness of 100 puts the curve up to 40 either side of the
        // centerline.
        double half = amplitude * thickness / 2;

        // The curves keep a small clearance, a fraction of the thickness, off each stud.
        double margin = thickness * 0.04;

        // The curves are drawn into the space left between the studs.
        foreach (var run in WallRun.Split(path, centerOffset, thickness, angleTolerance))
        {
            // With no stud width the run has no stations and becomes a single cell.
            var studs = studWidth > 0 ? run.MemberStations(studWidth, studSpacing) : new List<double>();
            double clearance = (studWidth / 2) + margin;
            foreach (var (from, to) in Cells(run, studs, clearance))
            {
                var wave = Wave(run, from, to, wavelength, half, loop);
                if (wave != null)
                {
                    lines.Add(wave);
                }
            }
        }

        return lines;
    }

    /// <summary>The stretches between the members where batt is laid.</summary>
    private static IEnumerable<(double From, double To)> Cells(WallRun run, List<double> studs, double clearance)
    {
        if (run.IsLoop)
        {
            if (studs.Count == 0)
            {
                yield return (0, run.Length);
                yield break;
            }

            for (int i = 0; i < studs.Count; i++)
            {
                // The last gap wraps to the first stud one loop length on, so its end can exceed
                // Length; Frame wraps it back.
                double next = i + 1 < studs.Count ? studs[i + 1] : studs[0] + run.Length;
                double from = studs[i] + clearance, to = next - clearance;
                // Gaps no wider than the two clearances are dropped.
                if (next - studs[i] > 2 * clearance)
                {
                    yield return (from, to);
                }
            }

            yield break;
        }

        double cursor = run.Start;
        foreach (double station in studs)
        {
            if (station - clearance > cursor)
            {
                yield return (cursor, station - clearance);
            }

            // Max keeps the cursor from moving backward when stud clearances overlap.
            cursor = Math.Max(cursor, station + clearance);
        }

        if (run.End > cursor)
        {
            yield return (cursor, run.End);
        }
    }

    /// <summary>One filling curve's polyline; or null where none fits.</summary>
    private static List<Vec2>? Wave(WallRun run, double from, double to, double wavelength, double half, double loop)
    {
        if (to - from <= 1e-9)
        {
            return null;
        }

        const double step = Math.PI / 18; // 10°
        // Enough angle to cover the cell plus one spare turn, since each 2π of angle advances
        // position by one wavelength.
        double reach = (2 * Math.PI * (to - from) / wavelength) + (2 * Math.PI);

        List<Vec2>? longest = null;
        List<Vec2>? current = null;
        for (double angle = 0; angle <= reach; angle += step)
        {
            // A trochoid: loop above 1 makes position run backwards for part of each turn, drawing
            // the loops, while cos(angle) swings the point across the wall.
            double position = from + (wavelength / (2 * Math.PI) * (angle - loop * Math.Sin(angle)));
            // Leaving the cell ends the current piece; only the piece with the most points is
            // kept.
            if (position < from || position > to)
            {
                if (current != null && (longest == null || current.Count > longest.Count))
                {
                    longest = current;
                }

                current = null;
                if (position > to + wavelength)
                {
                    break;
                }

                continue;
            }

            var (point, tangent) = run.Frame(position);
            (current ??= new List<Vec2>()).Add(point + tangent.Left * (half * Math.Cos(angle)));
        }

        if (current != null && (longest == null || current.Count > longest.Count))
        {
            longest = current;
        }

        // Fewer than two points draw nothing, so the cell is skipped.
        return longest is { Count: > 1 } ? longest : null;
    }
}
