namespace Dravario.One.Flim;

/// <summary>
/// A decay's lifetime off the median or mean arrival time of its photons within the
/// measurement window.
/// </summary>
public static class QuickLifetime
{
    /// <summary>
    /// For x = window/lifetime, this is the share of the window that holds the median arrival of a
    /// decay truncated at the window. It falls from 0.5 toward 0 as x grows.
    /// </summary>
    private static double MedianRatio(double x) =>
        (System.Math.Log(2.0) - System.Math.Log(1.0 + System.Math.Exp(-x))) / x;

    /// <summary>
    /// The mean arrival as a share of the window. ExpM1 keeps 1/(e^x − 1) accurate for small x.
    /// </summary>
    private static double MeanRatio(double x) => 1.0 / x - 1.0 / double.ExpM1(x);

    // The table covers window/lifetime ratios between these bounds; beyond them the
    // lifetime is taken from the short-lifetime limit or the longest tabled value.
    private const double Shortest = 0.01;
    private const double Longest = 40.0;
    private const int Steps = 4096;

    /// <summary>
    /// The signed arrival/window ratio read off a table. It is monotone over the tabled
    /// range, so the table inverts by bisection.
    /// </summary>
    private sealed class Table
    {
        private readonly double _first;
        private readonly double _step;
        private readonly double[] _x = new double[Steps + 1];

        public Table(System.Func<double, double> ratio)
        {
            // The ratio falls as x rises, so _first, taken at x = 40, is the smallest ratio and
            // _step is positive.
            _first = ratio(Longest);
            _step = (ratio(Shortest) - _first) / Steps;
            for (int s = 0; s <= Steps; s++)
            {
                double target = _first + s * _step;
                double lo = Shortest, hi = Longest;
                for (int it = 0; it < 64; it++)
                {
                    double mid = 0.5 * (lo + hi);
                    // A ratio above the target means mid is still too short a window, so the root
                    // lies higher.
                    if (ratio(mid) > target) lo = mid; else hi = mid;
                }
                _x[s] = 0.5 * (lo + hi);
            }
        }

        public double Lifetime(double arrival, double window, double constant)
        {
            // The negated tests also send NaN inputs to NaN.
            if (!(arrival > 0.0) || !(window > 0.0)) return double.NaN;
            double ratio = arrival / window;
            // For x beyond 40 the truncation is negligible, so arrival ≈ constant·lifetime, for
            // example median = ln2·τ.
            if (ratio < _first) return arrival / constant;
            double at = (ratio - _first) / _step;
            // A ratio at or above ratio(0.01) gives a lifetime of 100 windows. Since at < Steps, s
            // + 1 stays in range.
            if (at >= Steps) return window / Shortest;
            int s = (int)at;
            double t = _x[s] + (at - s) * (_x[s + 1] - _x[s]);
            return window / t;
        }
    }

    private static readonly Table MedianTable = new(MedianRatio);
    private static readonly Table MeanTable = new(MeanRatio);

    /// <summary>The lifetime whose median arrival is <paramref name="arrival"/>.</summary>
    public static double FromMedian(double arrival, double window) =>
        MedianTable.Lifetime(arrival, window, System.Math.Log(2.0));

    /// <summary>The lifetime whose mean arrival is <paramref name="arrival"/>.</summary>
    public static double FromMean(double arrival, double window) =>
        MeanTable.Lifetime(arrival, window, 1.0);
}
