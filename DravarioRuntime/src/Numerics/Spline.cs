namespace Dravario.Runtime.Numerics;

/// <summary>
/// A piecewise cubic through values at evenly spaced knots 0, 1, ..., n-1, held in Hermite form
/// (a value and a slope per knot); <see cref="SplineMethod.Linear"/> joins the values by lines.
/// </summary>
public class Spline
{
    private readonly double[] _y;
    private readonly double[] _slope;
    private readonly SplineMethod _method;

    /// <param name="y">Values at the knots, at least two.</param>
    /// <param name="method">How the slopes are found.</param>
    /// <param name="monotone">Limits the slopes (Fritsch-Carlson) so the curve does not overshoot
    /// between monotone values; <see cref="SplineMethod.FritschCarlson"/> always does.</param>
    public Spline(double[] y, SplineMethod method, bool monotone)
    {
        if (y.Length < 2)
            throw new ArgumentException("A spline needs at least two values.", nameof(y));

        _y = (double[])y.Clone();
        _method = method;
        _slope = method switch
        {
            SplineMethod.Linear => [],
            SplineMethod.FritschCarlson => Limited(_y, CentralSlopes(_y)),
            _ => monotone ? Limited(_y, CubicSlopes(_y, method)) : CubicSlopes(_y, method),
        };
    }

    /// <summary>
    /// The value at <paramref name="t"/> in the given segment (knots segment and segment+1); local
    /// t runs 0 to 1 across the segment, a global one is the knot coordinate. Values of t past the
    /// segment extrapolate its polynomial.
    /// </summary>
    public double Evaluate(int segment, double t, bool localCoordinates)
    {
        segment = Math.Clamp(segment, 0, _y.Length - 2);
        if (!localCoordinates)
            t -= segment;

        double y0 = _y[segment], y1 = _y[segment + 1];
        if (_method == SplineMethod.Linear)
            return y0 + t * (y1 - y0);

        double t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * _slope[segment]
            + (3 * t2 - 2 * t3) * y1 + (t3 - t2) * _slope[segment + 1];
    }

    /// <summary>
    /// Slopes of the C2 cubic spline: second derivatives m from the tridiagonal system
    /// m[i-1] + 4 m[i] + m[i+1] = 6 (y[i+1] - 2 y[i] + y[i-1]) with the method's end rows.
    /// </summary>
    private static double[] CubicSlopes(double[] y, SplineMethod method)
    {
        int n = y.Length;
        if (method == SplineMethod.ForthOrder && n < 4)
            method = SplineMethod.Natural;

        // Rows of the system: sub, diag, super and right-hand side.
        var a = new double[n];
        var b = new double[n];
        var c = new double[n];
        var r = new double[n];
        for (int i = 1; i < n - 1; i++)
        {
            (a[i], b[i], c[i]) = (1, 4, 1);
            r[i] = 6 * (y[i + 1] - 2 * y[i] + y[i - 1]);
        }

        switch (method)
        {
            case SplineMethod.Parabolic:
                // Parabolic ends: the end segments have the second derivative of their neighbour.
                (b[0], c[0]) = (1, -1);
                (a[n - 1], b[n - 1]) = (-1, 1);
                if (n == 2)
                    (b[0], c[0], a[1], b[1]) = (1, 0, 0, 1);
                break;
            case SplineMethod.ForthOrder:
            {
                // Clamped ends with slopes of the cubic through the four end values (fourth-order
                // accurate): 2 m0 + m1 = 6 (y1 - y0 - s0).
                double s0 = (-11 * y[0] + 18 * y[1] - 9 * y[2] + 2 * y[3]) / 6;
                double sn = (11 * y[n - 1] - 18 * y[n - 2] + 9 * y[n - 3] - 2 * y[n - 4]) / 6;
                (b[0], c[0], r[0]) = (2, 1, 6 * (y[1] - y[0] - s0));
                (a[n - 1], b[n - 1], r[n - 1]) = (1, 2, 6 * (sn - y[n - 1] + y[n - 2]));
                break;
            }
            default:
                // Natural ends: no curvature at the end knots.
                b[0] = b[n - 1] = 1;
                break;
        }

        // Thomas algorithm.
        for (int i = 1; i < n; i++)
        {
            double w = a[i] / b[i - 1];
            b[i] -= w * c[i - 1];
            r[i] -= w * r[i - 1];
        }

        var m = new double[n];
        m[n - 1] = r[n - 1] / b[n - 1];
        for (int i = n - 2; i >= 0; i--)
            m[i] = (r[i] - c[i] * m[i + 1]) / b[i];

        var slope = new double[n];
        for (int i = 0; i < n - 1; i++)
            slope[i] = y[i + 1] - y[i] - (2 * m[i] + m[i + 1]) / 6;
        slope[n - 1] = y[n - 1] - y[n - 2] + (m[n - 2] + 2 * m[n - 1]) / 6;
        return slope;
    }

    /// <summary>
    /// Three-point slopes: the mean of the neighbouring secants, one-sided at the ends.
    /// </summary>
    private static double[] CentralSlopes(double[] y)
    {
        int n = y.Length;
        var slope = new double[n];
        slope[0] = y[1] - y[0];
        slope[n - 1] = y[n - 1] - y[n - 2];
        for (int i = 1; i < n - 1; i++)
            slope[i] = (y[i + 1] - y[i - 1]) / 2;
        return slope;
    }

    /// <summary>
    /// Fritsch-Carlson: flat or turning knots get slope 0, and each segment's slopes are scaled
    /// into the circle of radius 3 (in units of its secant), which keeps it monotone.
    /// </summary>
    private static double[] Limited(double[] y, double[] slope)
    {
        int n = y.Length;
        for (int i = 0; i < n; i++)
        {
            double left = i > 0 ? y[i] - y[i - 1] : y[1] - y[0];
            double right = i < n - 1 ? y[i + 1] - y[i] : left;
            if (left * right <= 0 || slope[i] * right < 0)
                slope[i] = 0;
        }

        for (int i = 0; i < n - 1; i++)
        {
            double delta = y[i + 1] - y[i];
            if (delta == 0)
                continue;

            double alpha = slope[i] / delta, beta = slope[i + 1] / delta;
            double norm = alpha * alpha + beta * beta;
            if (norm > 9)
            {
                double tau = 3 / Math.Sqrt(norm);
                slope[i] = tau * alpha * delta;
                slope[i + 1] = tau * beta * delta;
            }
        }

        return slope;
    }
}
