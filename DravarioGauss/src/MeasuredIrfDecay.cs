using System;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// A single-exponential decay convolved with a delayed measured IRF, with its derivatives.
/// </summary>
/// <remarks>
/// The decay is computed channel by channel by a recurrence over the IRF's masses and knot values. A channel's mass
/// is the delayed IRF's probability minus the lifetime's excess over the reference lifetime times the recurrence's
/// step, clamped at zero.
/// </remarks>
internal readonly struct MeasuredIrfDecay {
    private readonly long _q;		// the delay, in channels
    private readonly double _lambda, _fall, _stay, _scale;
    private readonly double _reference;	// the reference lifetime
    private readonly double _w1, _w2, _w3, _w4, _w5;	// the recurrence's weights of the masses and knot values
    private readonly double _v1, _v2, _v3, _v4, _v5;	// and those of its derivative

    /// <summary>Creates one with its delay <paramref name="shift" />, <paramref name="tau" /> and reference lifetime.</summary>
    public MeasuredIrfDecay(double shift, double tau, double reference = 0) {
        var (q, u) = MeasuredIrf.Split(shift);
        _q = q;
        // A zero tau gives an infinite lambda.
        _lambda = 1 / tau;
        // When tau equals the reference, _scale is zero and the decay reduces to the shifted IRF
        // itself.
        _scale = tau - reference;
        _reference = reference;
        _fall = Remainders(_lambda).Zeroth;	// 1 - exp(-lambda), the recurrence's loss per channel
        _stay = Math.Exp(-_lambda);	// exp(-lambda)
        // The integrals of the exponential against the cubic pieces are taken over the two parts
        // of a channel split at the fraction u.
        var (p0, p1, p2, p3, p4, p5) = Moments(_lambda, 1 - u);
        var (q0, q1, q2, q3, q4, q5) = Moments(_lambda, u);
        double e = Math.Exp(-_lambda * u), u2 = u * u;
        double a1 = 6 * (p1 - p2), a2 = 3 * p2 - 2 * p1, a3 = p0 - 4 * p1 + 3 * p2;
        double b1 = 1 - 4 * u + 3 * u2, b2 = 4 - 6 * u, b3 = 3 * u2 - 2 * u, b4 = 2 - 6 * u;
        double c1 = u - u2, c2 = 1 - 2 * u;
        // These weights are the exact integral of exp(-lambda·t) times the Hermite spline over one
        // channel, split at u.
        _w1 = e * a1; _w2 = e * a2; _w3 = e * a3 + b1 * q0 + b2 * q1 + 3 * q2; _w4 = 6 * (c1 * q0 - c2 * q1 - q2);
        _w5 = b3 * q0 + b4 * q1 + 3 * q2;
        // The v weights are the same integrals with an extra factor of time, which gives the
        // derivative by lambda.
        _v1 = e * (6 * (p4 - p5) - u * a1); _v2 = e * (3 * p5 - 2 * p4 - u * a2); _v3 = e * (p3 - 4 * p4 + 3 * p5 - u * a3) + b1 * q3 + b2 * q4 + 3 * q5; _v4 = 6 * (c1 * q3 - c2 * q4 - q5);
        _v5 = b3 * q3 + b4 * q4 + 3 * q5;
    }

    /// <summary>Writes the decay's channel masses into <paramref name="mass" />, one per <paramref name="shifted" />'s channel, from the delayed IRF's probabilities.</summary>
    public void Channels(MeasuredIrf irf, ReadOnlySpan<double> shifted, Span<double> mass) {
        int n = irf.Channels;
        if (shifted.Length != mass.Length) throw new ArgumentException("shifted and mass differ in length.");
        ReadOnlySpan<double> y = irf.Masses, d = irf.Slopes;
        var (m, z, _) = Start(y, d, n, false);
        for (int k = 0; mass.Length > k; k++) {
            double dz = 0;
            // Channels before index −1 lie entirely in the zero padding. Past the record, only the
            // free decay −_fall·z remains.
            if (m >= -1)
                dz = m < n ? Increment(y, d, m, z) : -_fall * z;
            z += dz;
            // A channel's mass can come out slightly negative by cancellation, so it is clamped to
            // zero.
            mass[k] = Math.Max(0, shifted[k] - _scale * dz);
            m++;
        }
    }

    /// <summary>Writes the decay's channel masses into <paramref name="mass" /> and three rows of their derivatives into <paramref name="d" />, one per <paramref name="shifted" />'s channel.</summary>
    public void Channels(MeasuredIrf irf, ReadOnlySpan<double> shifted, ReadOnlySpan<double> density, Span<double> mass, Span2D<double> d) {
        int n = irf.Channels;
        if (shifted.Length != mass.Length || density.Length != mass.Length || d.Rows != 3 || d.Cols != mass.Length) throw new ArgumentException("shifted, density, mass and d differ.");
        ReadOnlySpan<double> y = irf.Masses, e = irf.Slopes;
        var (m, z, s) = Start(y, e, n, true);
        // These factors carry the chain rule through lambda = 1/tau. The rows are by
        // shift-reference, by lifetime and by reference.
        double ref_ = -_reference * _lambda, tau = -_scale * _lambda, tau2 = _scale * _lambda * _lambda;
        for (int k = 0; mass.Length > k; k++) {
            double dz, ds;
            if (m < -1) {
                dz = 0;
                ds = 0;
            } else if (m < n) {
                dz = Increment(y, e, m, z);
                ds = Slope(y, e, m, z, s);
            } else {
                dz = -_fall * z;
                ds = -_stay * z - _fall * s;
            }
            z += dz;
            s += ds;
            double delta = shifted[k] - _scale * dz;
            // Clamped channels get zero derivatives, matching the zero mass.
            if (delta <= 0) {
                mass[k] = 0;
                d[0, k] = d[1, k] = d[2, k] = 0;
            } else {
                mass[k] = delta;
                d[0, k] = ref_ * density[k] + tau * dz;
                d[1, k] = tau2 * ds - dz;
                d[2, k] = dz;
            }
            m++;
        }
    }

    /// <summary>Runs the recurrence up to the first output channel and returns its index, mass and slope there; beyond the record it decays them in one step.</summary>
    private (long Index, double Mass, double Slope) Start(ReadOnlySpan<double> masses, ReadOnlySpan<double> d, int n, bool slope) {
        // The recurrence always starts at channel −1 or earlier, the first one that can touch
        // padded data.
        long m = Math.Min(_q, -1);
        double z = 0, s = 0;
        for (long end = Math.Min(_q, n); end > m; m++) {
            if (slope) s += Slope(masses, d, m, z, s);
            z += Increment(masses, d, m, z);
        }
        // When the output starts past the record, the remaining channels are pure decay and are
        // applied at once. For example, 5 channels multiply z by exp(-5·lambda). The slope picks
        // up the −back·z term from differentiating by lambda.
        if (m < _q) {	// beyond the record: decay in one step
            double back = _q - m;
            double b = Math.Exp(-_lambda * back);
            s = b * (s - back * z);
            z = b * z;
            m = _q;
        }
        return (m, z, s);
    }

    /// <summary>The recurrence's step from the preceding channel's mass <paramref name="z" />.</summary>
    private double Increment(ReadOnlySpan<double> masses, ReadOnlySpan<double> d, long k, double z) {
        // The padded index j = k + 1 reads one bin before and after through the zero pads. k must
        // lie in [−1, n).
        int j = (int)k + 1;
        return _w1 * masses[j] + _w2 * d[j] + _w3 * d[j + 1] + _w4 * masses[j + 1] + _w5 * d[j + 2] - _fall * z;
    }

    /// <summary>The recurrence's step for the derivative.</summary>
    private double Slope(ReadOnlySpan<double> masses, ReadOnlySpan<double> d, long k, double z, double g) {
        int j = (int)k + 1;
        return _v1 * masses[j] + _v2 * d[j] + _v3 * d[j + 1] + _v4 * masses[j + 1] + _v5 * d[j + 2] - _stay * z - _fall * g;
    }

    /// <summary>The moments over an interval of <paramref name="length" /> that the recurrence's weights are formed from.</summary>
    private static (double Zeroth, double First, double Second, double Third, double NegativeFirst, double NegativeSecond)
    Moments(double lambda, double length) {
        var (exp, f, f1, f2, g1, g2) = Remainders(lambda * length);
        double length2 = length * length;
        return (f, length * f1, 2 * length2 * f2, length * exp, length2 * (exp - g1), length2 * length * (exp - 4 * g2));
    }

    /// <summary><c>exp(-x)</c> and the remainders of its series, for <c>x > 0</c>; by a series where cancellation would lose digits and in closed form otherwise.</summary>
    private static (double Exponential, double Zeroth, double First, double Second, double NegativeFirst, double NegativeSecond)
    Remainders(double x) {
        double e = Math.Exp(-x);
        // Below x = 2, 1 − e(1 + x + …) cancels badly, so the series is summed instead. The loop
        // stops once a term falls below 1e-17 of the sum.
        if (x < 2) {
            double delta = 1.0 / 6, full = delta;	// the next factor's terms
            for (int n = 4; delta > 1e-17 * full; n++) {
                delta *= x / n;
                full += delta;
            }
            double f2 = e * (0.5 + x * full);
            return (e, e * x * (1 + x * (0.5 + x * full)), x * f2, x * e * full, f2, e * full);
        } else {
            // For x ≥ 2 the closed forms lose no significant digits.
            double f1 = (1 - e * (1 + x)) / x, f2 = (1 - e * (1 + x + x * x / 2)) / (x * x);
            return (e, 1 - e, f1, f2, f1 / x, f2 / x);
        }
    }
}
