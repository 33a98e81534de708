using System;

namespace Dravario.Runtime.Geometry;

/// <summary>
/// Closed polygons given by their vertices (the first not repeated at the end), filled by the
/// even-odd rule.
/// </summary>
public static class Polyline
{
    /// <summary>
    /// Whether the point lies inside the polygon: a ray to its right crosses the edges an odd
    /// number of times.
    /// </summary>
    public static bool Contains(Point2[] polygon, Point2 p)
    {
        var inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            Point2 a = polygon[j], b = polygon[i];
            // Each edge counts with its lower end closed and its upper end open, so a vertex on the
            // ray is counted once.
            if ((a.Y > p.Y) != (b.Y > p.Y)
                && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Runs covering the pixels of a width by height box whose centres lie inside the polygon,
    /// ascending by row, in the manner of <see cref="Capsule.Rows"/>.
    /// </summary>
    public static void Rows(Point2[] polygon, int width, int height, Action<int, int, int> run)
    {
        if (polygon.Length < 3)
        {
            return;
        }

        var (low, high) = (double.PositiveInfinity, double.NegativeInfinity);
        foreach (var p in polygon)
        {
            (low, high) = (Math.Min(low, p.Y), Math.Max(high, p.Y));
        }

        var top = Math.Max(0, (int)Math.Ceiling(low - 0.5));
        var bottom = Math.Min(height - 1, (int)Math.Floor(high - 0.5));
        var crossings = new List<double>();
        for (var y = top; y <= bottom; y++)
        {
            var cy = y + 0.5;
            crossings.Clear();
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Point2 a = polygon[j], b = polygon[i];
                if ((a.Y > cy) != (b.Y > cy))
                {
                    crossings.Add(a.X + (cy - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
            }

            crossings.Sort();
            // Crossings pair up left to right into the spans inside.
            for (var k = 0; k + 1 < crossings.Count; k += 2)
            {
                var from = Math.Max(0, (int)Math.Ceiling(crossings[k] - 0.5));
                var to = Math.Min(width - 1, (int)Math.Floor(crossings[k + 1] - 0.5));
                if (from <= to)
                {
                    run(y, from, to);
                }
            }
        }
    }
}
