using System;

namespace Dravario.Runtime.Geometry;

/// <summary>
/// Rasterising of a capsule - a segment thickened by a radius, with round ends - one horizontal
/// run of pixels at a time. A disc is the special case of a zero-length segment.
/// </summary>
/// <remarks>
/// Runs are spans of pixels whose centres lie within the capsule; the span on each scanline is
/// the union of the scanline's intersections with the capsule's three convex parts - the two
/// end discs and the band between them - each computed directly rather than by walking pixels.
/// </remarks>
public static class Capsule
{
    /// <summary>
    /// Runs covering the capsule of the given radius about the segment from <paramref name="a"/>
    /// to <paramref name="b"/>, ascending by row; a negative or NaN radius gives no runs.
    /// </summary>
    public static void Rows(Point2 a, Point2 b, double radius, Action<int, int, int> run)
    {
        // Written as a negated comparison so that a NaN radius, for which every comparison is
        // false, also returns early.
        if (!(radius >= 0))
        {
            return; // NaN too.
        }

        // Rows whose pixel centres lie within a radius of the segment's vertical extent.
        var top = (int)Math.Ceiling(Math.Min(a.Y, b.Y) - radius - 0.5);
        // Pixel rows count when their centre y + 0.5 lies in the thickened vertical extent; the
        // same rounding bounds every run on the row.
        var bottom = (int)Math.Floor(Math.Max(a.Y, b.Y) + radius - 0.5);
        for (var y = top; y <= bottom; y++)
        {
            var reach = Across(a, b, radius, y + 0.5);
            var from = (int)Math.Ceiling(reach.Left - 0.5);
            var to = (int)Math.Floor(reach.Right - 0.5);
            if (from <= to)
            {
                run(y, from, to);
            }
        }
    }

    /// <summary>
    /// The span lying within the capsule on the scanline at the given height.
    /// </summary>
    private static (double Left, double Right) Across(Point2 a, Point2 b, double r, double cy)
    {
        (double Left, double Right) span = (double.PositiveInfinity, double.NegativeInfinity);
        // Each part's span is convex, and the parts overlap when they touch one scanline, so the
        // union is a single span covering all three.
        Grow(Disc(a, r, cy), ref span);
        Grow(Disc(b, r, cy), ref span);
        Grow(Band(a, b, r, cy), ref span);
        return span;
    }

    /// <summary>
    /// The span lying within the disc at the given height.
    /// </summary>
    private static (double Left, double Right) Disc(Point2 centre, double r, double cy)
    {
        var d = cy - centre.Y;
        var h = r * r - d * d;
        if (h < 0)
        {
            // An inverted pair such as (1, 0) marks an empty span, which Grow ignores.
            return (1, 0);
        }

        // Half the chord at distance d from the centre; with r 5 and d 3 this gives 4.
        var half = Math.Sqrt(h);
        return (centre.X - half, centre.X + half);
    }

    /// <summary>
    /// The span lying within the capsule's band between its ends, at the given height - the
    /// capsule's sides, intersected with the perpendicular lines through its ends.
    /// </summary>
    private static (double Left, double Right) Band(Point2 a, Point2 b, double r, double cy)
    {
        var u = b - a;
        var len2 = Point2.Dot(u, u);
        if (len2 == 0)
        {
            // A zero-length segment has no band; the end discs cover the whole shape.
            return (1, 0);
        }

        var len = Math.Sqrt(len2);
        var dy = cy - a.Y;
        var (left, right) = (double.NegativeInfinity, double.PositiveInfinity);

        // Within the perpendicular lines at the ends: the perpendicular at a holds where
        // u.X (x - a.X) + u.Y (y - a.Y) is within [0, len2].
        if (u.X != 0)
        {
            // Solving the projection equal to 0 and to len2 for x gives the edges at the two ends;
            // a negative u.X reverses their order.
            var (s, t) = (a.X - dy * u.Y / u.X, a.X + (len2 - dy * u.Y) / u.X);
            (left, right) = (Math.Min(s, t), Math.Max(s, t));
        }
        else if (dy * u.Y < 0 || dy * u.Y > len2)
        {
            // A vertical segment's perpendiculars are horizontal lines, so the whole scanline is
            // in or out.
            return (1, 0);
        }

        // Within the band between the two sides: at most r from the segment's line, which holds
        // where |(y - a.Y) u.X - (x - a.X) u.Y| is at most r len.
        if (u.Y != 0)
        {
            // Setting the cross product to minus and plus r len and solving for x; a negative u.Y
            // swaps the two values.
            var s = (dy * u.X - r * len) / u.Y + a.X;
            var t = (dy * u.X + r * len) / u.Y + a.X;
            left = Math.Max(left, Math.Min(s, t));
            right = Math.Min(right, Math.Max(s, t));
        }
        else if (Math.Abs(dy * u.X) > r * len)
        {
            // A horizontal segment's band is a horizontal strip; a scanline outside it has no
            // span.
            return (1, 0);
        }

        return (left, right);
    }

    private static void Grow(
        (double Left, double Right) from, ref (double Left, double Right) span)
    {
        if (from.Left <= from.Right)
        {
            span = (Math.Min(span.Left, from.Left), Math.Max(span.Right, from.Right));
        }
    }
}
