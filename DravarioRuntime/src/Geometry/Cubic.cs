using System;

namespace Dravario.Runtime.Geometry;

/// <summary>
/// A cubic Bézier segment from <c>p0</c> to <c>p3</c> with control points <c>c1</c> and <c>c2</c>.
/// </summary>
public readonly struct Cubic
{
    /// <summary>
    /// The handle length, as a fraction of the radius, with which four cubics draw a circle
    /// closely: 4/3 (√2 − 1).
    /// </summary>
    public const double Kappa = 0.5522847498307936;

    private readonly Point2 _p0, _c1, _c2, _p3;

    public Cubic(Point2 p0, Point2 c1, Point2 c2, Point2 p3)
    {
        (_p0, _c1, _c2, _p3) = (p0, c1, c2, p3);
    }

    /// <summary>
    /// Appends the points of a polyline that keeps within <paramref name="tolerance"/> of the
    /// curve, those after p0, ending with p3.
    /// </summary>
    public void Flatten(double tolerance, List<Point2> points)
    {
        Flatten(_p0, _c1, _c2, _p3, tolerance, 0, points);
    }

    /// <summary>
    /// Halves the segment (de Casteljau) until its control points lie within the tolerance of
    /// its chord; the depth bound stops a degenerate or zero tolerance.
    /// </summary>
    private static void Flatten(Point2 p0, Point2 c1, Point2 c2, Point2 p3, double tolerance, int depth, List<Point2> points)
    {
        if (depth >= 16 || Math.Max(Off(c1, p0, p3), Off(c2, p0, p3)) <= tolerance)
        {
            points.Add(p3);
            return;
        }

        Point2 a = Mid(p0, c1), b = Mid(c1, c2), c = Mid(c2, p3);
        Point2 ab = Mid(a, b), bc = Mid(b, c), middle = Mid(ab, bc);
        Flatten(p0, a, ab, middle, tolerance, depth + 1, points);
        Flatten(middle, bc, c, p3, tolerance, depth + 1, points);
    }

    private static Point2 Mid(Point2 a, Point2 b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    /// <summary>The distance of p from the chord a-b, or from a when they coincide.</summary>
    private static double Off(Point2 p, Point2 a, Point2 b)
    {
        Point2 chord = b - a, d = p - a;
        var length = Math.Sqrt(Point2.Dot(chord, chord));
        return length == 0
            ? Math.Sqrt(Point2.Dot(d, d))
            : Math.Abs(chord.X * d.Y - chord.Y * d.X) / length;
    }
}
