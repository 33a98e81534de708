using System;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// A measured IRF, on its bins, delayed by a shift.
/// </summary>
/// <remarks>
/// The profile is a cubic spline through the bins' masses whose knot values are clamped to be nonnegative and at
/// most three times either neighbouring mass. Its derivatives by the shift are formed from its own masses and knot
/// values.
/// </remarks>
public sealed class MeasuredIrf {
    /// <summary>
    /// Zero padding lets the spline evaluation read index j − 1 and j + 1 for edge bins without a
    /// bounds check.
    /// </summary>
    private readonly double[] _mass;	// Channels + 2: masses zero-padded by one bin each end
    private readonly double[] _slope;	// Channels + 3: knot values; the two end ones are zero

    /// <summary>The IRF of its <paramref name="counts" />, one per bin with at least one positive one.</summary>
    public MeasuredIrf(ReadOnlySpan<double> counts) {
        int n = counts.Length;
        if (n == 0) throw new ArgumentException("no channels", nameof(counts));

        double total = 0;
        foreach (double count in counts) {
            // The negated test rejects NaN as well as negatives.
            if (!(count >= 0) || double.IsInfinity(count)) throw new ArgumentException($"a count ({count}) is not finite and >= 0", nameof(counts));
            total += count;
        }
        // The sum can overflow to infinity even when every count is finite.
        if (total <= 0 || double.IsInfinity(total)) throw new ArgumentException("no count", nameof(counts));
        Channels = n;

        _mass = new double[n + 2];
        // The masses are normalized to unit sum, so the delayed IRF is a probability per bin.
        for (int i = 0; i < n; i++) _mass[i + 1] = counts[i] / total;

        _slope = new double[n + 3];
        double[] y = _mass, d = _slope;
        // This is a tridiagonal (Thomas) solve with diagonal 4 and off-diagonals 1 for the
        // interior knots, so that each knot value is the mean-preserving slope 3(y[i] + y[i+1]).
        // The end knots stay zero.
        var e = new double[n + 1];
        for (int i = 1; i < n; i++) {
            double w = 4 - e[i - 1];
            e[i] = 1 / w;
            d[i + 1] = (3 * (y[i] + y[i + 1]) - d[i]) / w;
        }
        // This is back substitution, from the last interior knot down.
        for (int i = n - 2; i >= 1; i--) d[i + 1] -= e[i] * d[i + 2];
        // The clamp keeps the cubic over each bin from turning negative or overshooting its
        // neighbours. It applies after the solve, so the knots no longer satisfy the system
        // exactly.
        for (int i = 1; i < n; i++)
            d[i + 1] = Math.Clamp(d[i + 1], 0, 3 * Math.Min(y[i], y[i + 1]));

        Fwhm = HalfMaximumWidth(counts);
    }

    /// <summary>The bins.</summary>
    public int Channels { get; }

    /// <summary>The IRF's full width at half maximum, in bins.</summary>
    public double Fwhm { get; }

    /// <summary>The masses, zero-padded by one bin each end.</summary>
    internal ReadOnlySpan<double> Masses => _mass;

    /// <summary>The spline's knot values, zero at either end.</summary>
    internal ReadOnlySpan<double> Slopes => _slope;

    /// <summary>Writes the IRF delayed by <paramref name="shift" /> as <paramref name="mass" />'s bins' probabilities.</summary>
    /// <param name="shift">The shift, in bins.</param>
    /// <param name="mass">The bin probabilities, one per output channel.</param>
    /// <param name="density">Optional; the probabilities' derivatives with respect to the fraction of a bin.</param>
    /// <remarks>Negative probabilities are clamped to zero.</remarks>
    internal void Shifted(double shift, Span<double> mass, Span<double> density = default) {
        var (whole, fraction) = Split(shift);
        double s = 1 - fraction;
        // These are cubic Hermite weights at the fraction. For example, at fraction 0 they give p0
        // = 1 and all others 0, so the unshifted mass y[j] is returned.
        double p0 = s * s * (1 + 2 * fraction), m0 = -fraction * s * s, mid = fraction * s;		// the cubic's weights on the bin
        double p1 = fraction * fraction * (3 - 2 * fraction), m1 = -fraction * fraction * s;
        double m11 = 6 * fraction * s, m01 = s * (1 - 3 * fraction), m12 = fraction * (3 * fraction - 2);	// and their derivatives
        bool wanted = !density.IsEmpty;
        if (wanted && density.Length != mass.Length) throw new ArgumentException("density and mass differ in length.");

        int n = Channels;
        ReadOnlySpan<double> y = _mass, d = _slope;
        for (int i = 0; i < mass.Length; i++) {	// this output channel's source bin
            long bin = i + whole;
            // bin == -1 still reads the leading zero pad and the first real bin, so only lower
            // indices are fully padding.
            if (bin < -1 || bin >= n) {	// entirely in the padding
                mass[i] = 0;
                if (wanted) density[i] = 0;
                continue;
            }
            int j = (int)bin + 1;	// its padded index
            double value = p0 * y[j] + m0 * d[j] + mid * d[j + 1] + p1 * y[j + 1] + m1 * d[j + 2];
            // The raw interpolant can dip below zero between knots, so it is clamped. The density
            // is left unclamped.
            mass[i] = Math.Max(0, value);
            if (wanted) density[i] = m11 * (y[j + 1] - y[j]) + m01 * (d[j + 1] - d[j]) + m12 * (d[j + 2] - d[j + 1]);
        }
    }

    /// <summary>Splits a shift into whole bins and a fraction of a bin.</summary>
    internal static (long Whole, double Fraction) Split(double shift) {
        if (!double.IsFinite(shift)) throw new ArgumentException("the shift is not finite", nameof(shift));
        // The clamp keeps Floor within long range. A shift of s delays the IRF, so source bin =
        // output − s. For example, a shift of 2.3 gives whole −3 and fraction 0.7.
        double z = Math.Clamp(shift, -1e15, 1e15);
        double bin = Math.Floor(-z);
        // The fraction is always in [0, 1).
        return ((long)bin, -z - bin);
    }

    private static double HalfMaximumWidth(ReadOnlySpan<double> counts) {
        int n = counts.Length, peak = 0;
        for (int i = 1; i < n; i++)
            if (counts[i] > counts[peak]) peak = i;
        double half = 0.5 * counts[peak];
        // When no crossing is found on a side, the width runs to the record's edge, 0 or n.
        double lo = 0, hi = n;
        for (int i = peak - 1; i >= 0; i--)	// the crossings either side of the peak; linear between bins
            if (counts[i] <= half) { lo = i + 0.5 + (half - counts[i]) / (counts[i + 1] - counts[i]); break; }
        for (int i = peak + 1; i < n; i++)
            if (counts[i] <= half) { hi = i - 0.5 + (counts[i - 1] - half) / (counts[i - 1] - counts[i]); break; }
        return hi - lo;
    }
}
