namespace Dravario.Runtime.Numerics;

/// <summary>Helpers to create function delegates backed by <see cref="Spline"/> interpolation.</summary>
public class Interpolators
{
    /// <summary>Creates a 1D spline interpolator that can be evaluated for arbitrary doubles.</summary>
    /// <param name="x">Distinct x coordinates for data points; they are sorted before use.</param>
    /// <param name="y">Corresponding y values; must have the same length as <paramref name="x"/>.</param>
    /// <param name="method">Spline variant to use.</param>
    /// <param name="monotone">When true, requests a monotone spline.</param>
    /// <returns>A function that evaluates the spline at a given x.</returns>
    public static Func<double, double> Create1P(double[] x, double[] y, SplineMethod method = SplineMethod.Linear, bool monotone = false)
    {
        if (x.Length != y.Length)
            throw new ArgumentException("x and y must have the same length");

        if (x.Length < 2)
            throw new ArgumentException("x and y must have at least two elements");

        for (var i = 0; i < x.Length; i++)
        {
            if (double.IsNaN(x[i]) || double.IsInfinity(x[i]))
                throw new ArgumentException("x contains NaN or Infinity");
        }

        // Sort by x
        var sortedX = (double[])x.Clone();
        var values = (double[])y.Clone();
        Array.Sort(sortedX, values);

        // Check for duplicate x values (after sorting, adjacent duplicates would cause issues)
        for (var i = 1; i < sortedX.Length; i++)
        {
            // Points closer than 1e-10 count as duplicates, which would make delta zero or near
            // zero in the division below.
            if (Math.Abs(sortedX[i] - sortedX[i - 1]) < 1e-10)
                throw new ArgumentException("x must be strictly increasing");
        }

        // The spline is built from y alone, in sorted order, and evaluated per segment with a
        // 0-to-1 local coordinate.
        var spline = new Spline(values, method, monotone);

        return qx =>
        {
            if (double.IsNaN(qx) || double.IsInfinity(qx))
                throw new ArgumentException("Input value is NaN or Infinity");

            int i;
            double delta;

            // Queries outside the range use the end segments, so frac falls below 0 or above 1 and
            // the end segment is extrapolated.
            if (qx <= sortedX[0])
            {
                i = 0;
                delta = sortedX[1] - sortedX[0];
            }
            else if (qx >= sortedX[^1])
            {
                i = sortedX.Length - 2;
                delta = sortedX[^1] - sortedX[^2];
            }
            else
            {
                i = Array.BinarySearch(sortedX, qx);
                // A miss gives the complement of the insertion index; one less is the segment
                // start. Example: x = [0, 2, 5], qx = 3: insertion index 2, i = 1, frac = (3 - 2)
                // / 3.
                if (i < 0) i = ~i - 1;
                delta = sortedX[i + 1] - sortedX[i];
            }

            var frac = (qx - sortedX[i]) / delta;
            return spline.Evaluate(i, frac, localCoordinates: true);
        };
    }
}
