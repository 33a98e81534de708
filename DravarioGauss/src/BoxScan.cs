using System;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// Where the signal is, in binned data: sliding windows of doubling widths, scored by how much their
/// sum rises against its standard deviation.
/// </summary>
public static class BoxScan {

    /// <summary>
    /// A fixed cap, even when a caller asks for wider windows.
    /// </summary>
    public const int Widest = 512;

    /// <summary>
    /// The window with the largest <c>z = ΔN / √ΔV</c> whose centre lies inside [<paramref name="first"/>,
    /// <paramref name="last"/>], with widths doubling up to <paramref name="widest"/>. Returns the best
    /// <c>z</c> (0 with no window above zero).
    /// </summary>
    public static double Best(ReadOnlySpan<double> values, ReadOnlySpan<double> variances,
                              double first, double last, int widest,
                              out int at, out int width, out double sum) {
        (double[] s, double[] v) = Running(values, variances);
        int n = values.Length;
        at = -1;
        width = 0;
        sum = 0;
        double best = 0;
        // Widths run 1, 2, 4, … up to the smaller of the cap, widest and the data length.
        for (int w = 1, wide = Math.Min(Widest, widest); w <= wide && w <= n; w *= 2) {
            double half = 0.5 * (w - 1);
            for (int i = 0; i + w <= n; i++) {
                // The window's centre is i + (w − 1)/2; for example, w = 4 at i = 10 has its
                // centre at 11.5.
                if (i + half < first || i + half > last) continue;
                double ds = s[i + w] - s[i];
                // The floor at double.Epsilon keeps a zero variance from dividing by zero, so such
                // a window gets a huge z.
                double z = ds / Math.Sqrt(Math.Max(v[i + w] - v[i], double.Epsilon));
                // The strict ">" keeps the first, narrowest window on ties, and a z of 0 or less
                // never counts.
                if (z > best) { best = z; at = i; width = w; sum = ds; }
            }
        }
        return best;
    }

    /// <summary>
    /// The span of every window whose rise is more than <paramref name="threshold"/> times its
    /// √variance. <c>false</c> with none.
    /// </summary>
    public static bool Hull(ReadOnlySpan<double> values, ReadOnlySpan<double> variances, double threshold,
                            out int first, out int last) {
        (double[] s, double[] v) = Running(values, variances);
        int n = values.Length;
        first = int.MaxValue;
        last = -1;
        for (int w = 1; w <= Widest && w <= n; w *= 2) {
            for (int i = 0; i + w <= n; i++) {
                double sigma = Math.Sqrt(Math.Max(v[i + w] - v[i], 0));
                // This uses the absolute rise, so dips count as well; the negated test skips NaN.
                if (!(Math.Abs(s[i + w] - s[i]) > threshold * sigma)) continue;
                first = Math.Min(first, i);
                // last is inclusive, the last bin of the window.
                last = Math.Max(last, i + w - 1);
            }
        }
        return last >= 0;
    }

    private static (double[] sum, double[] variance) Running(ReadOnlySpan<double> values, ReadOnlySpan<double> variances) {
        int n = values.Length;
        if (variances.Length != n) throw new ArgumentException($"{variances.Length} variances for {n} values", nameof(variances));
        // Prefix sums: a window [i, i + w) sums to s[i + w] − s[i].
        var s = new double[n + 1];
        var v = new double[n + 1];
        for (int i = 0; i < n; i++) {
            s[i + 1] = s[i] + values[i];
            v[i + 1] = v[i] + variances[i];
        }
        return (s, v);
    }
}
