using System;

namespace Dravario.Runtime.Geometry;

/// <summary>
/// A two-dimensional affine map - linear part plus translation - applied to the point as the
/// column vector (x, y, 1).
/// </summary>
public readonly record struct Affine2(double A, double B, double C, double D, double E, double F)
{
    /// <summary>The identity map.</summary>
    public static Affine2 Identity => new(1, 0, 0, 0, 1, 0);

    /// <summary>
    /// Translation by (<paramref name="dx"/>, <paramref name="dy"/>).
    /// </summary>
    public static Affine2 Translation(double dx, double dy) => new(1, 0, dx, 0, 1, dy);

    /// <summary>
    /// Rotation by <paramref name="degrees"/> about <paramref name="about"/>. Exact quarter turns
    /// use exact unit entries, so chains of them produce exact results.
    /// </summary>
    public static Affine2 Rotation(double degrees, Point2 about)
    {
        // Whole multiples of 90 take exact sine and cosine so quarter turns leave no rounding
        // residue; the double modulo keeps negative angles, giving -90 a quotient of -1, which the
        // +4 step maps to 3.
        var (sin, cos) = degrees % 90 == 0
            ? (((long)(degrees / 90) % 4 + 4) % 4) switch
            {
                0 => (0.0, 1.0),
                1 => (1.0, 0.0),
                2 => (0.0, -1.0),
                _ => (-1.0, 0.0),
            }
            : Math.SinCos(degrees * Math.PI / 180);

        // The matrix rotates counter-clockwise in y-up axes; on a canvas whose y grows downward
        // the same positive angle turns clockwise.
        return About(new Affine2(cos, -sin, 0, sin, cos, 0), about);
    }

    /// <summary>
    /// Scaling by (<paramref name="sx"/>, <paramref name="sy"/>) about <paramref name="about"/>.
    /// </summary>
    public static Affine2 Scaling(double sx, double sy, Point2 about) =>
        About(new Affine2(sx, 0, 0, 0, sy, 0), about);

    /// <summary>
    /// Whether the linear part is non-singular.
    /// </summary>
    /// <remarks>
    /// A zero or non-finite determinant counts as not invertible.
    /// </remarks>
    public bool IsInvertible
    {
        get
        {
            // The determinant of the linear part only; translation never affects invertibility.
            var det = A * E - B * D;
            // NaN fails both tests, and an overflow to infinity is rejected instead of dividing by
            // it.
            return det != 0 && double.IsFinite(det);
        }
    }

    /// <summary>
    /// Apply to a point.
    /// </summary>
    public Point2 Apply(Point2 p) => new(A * p.X + B * p.Y + C, D * p.X + E * p.Y + F);

    /// <summary>
    /// The map equal to applying this one and then <paramref name="next"/>.
    /// </summary>
    public Affine2 Then(Affine2 next) => new(
        next.A * A + next.B * D, next.A * B + next.B * E, next.A * C + next.B * F + next.C,
        next.D * A + next.E * D, next.D * B + next.E * E, next.D * C + next.E * F + next.F);

    /// <summary>
    /// The inverse map.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// <see cref="IsInvertible"/> is false.
    /// </exception>
    public Affine2 Inverse()
    {
        if (!IsInvertible)
        {
            throw new InvalidOperationException($"{this} has no inverse");
        }

        var det = A * E - B * D;
        // The inverse linear part is the adjugate over the determinant; the translation is then
        // minus that inverse applied to (C, F).
        var (na, nb, nd, ne) = (E / det, -B / det, -D / det, A / det);
        return new Affine2(na, nb, -(na * C + nb * F), nd, ne, -(nd * C + ne * F));
    }

    /// <summary>
    /// Order matters: move the pivot to the origin, apply the linear part, then move back, so the
    /// pivot itself is a fixed point.
    /// </summary>
    private static Affine2 About(Affine2 linear, Point2 p) =>
        Translation(-p.X, -p.Y).Then(linear).Then(Translation(p.X, p.Y));
}
