namespace Dravario.Runtime.Geometry;

/// <summary>
/// A point, or a vector between points, in the plane.
/// </summary>
public readonly record struct Point2(double X, double Y)
{
    public static Point2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);

    public static double Dot(Point2 a, Point2 b) => a.X * b.X + a.Y * b.Y;
}
