using Dravario.Runtime;
using System.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// A decay's phasor <c>g + i s</c> at one harmonic, with the covariance its photon statistics give it and the photons it
/// stands on. A single exponential of lifetime τ sits at <c>1/(1 − iωτ)</c>, on the universal circle.
/// </summary>
public readonly struct Phasor
{
    private readonly double _gg, _ss, _gs;

    /// <param name="g">The real part.</param>
    /// <param name="s">The imaginary part.</param>
    /// <param name="varianceG">The variance of <paramref name="g"/>.</param>
    /// <param name="varianceS">The variance of <paramref name="s"/>.</param>
    /// <param name="covariance">The covariance of the two.</param>
    /// <param name="photons">The photons behind it.</param>
    public Phasor(double g, double s, double varianceG, double varianceS, double covariance, double photons)
    {
        G = g;
        S = s;
        _gg = varianceG;
        _ss = varianceS;
        _gs = covariance;
        Photons = photons;
    }

    public double G { get; }
    public double S { get; }
    internal double Photons { get; }

    /// <summary>The variances of g and s and their covariance.</summary>
    internal (double GG, double SS, double GS) Spread => (_gg, _ss, _gs);

    /// <summary>
    /// The phasor of <paramref name="photons"/> counted with the harmonic sums <paramref name="sumN"/> (Σ counts·e^(inωt))
    /// and <paramref name="sum2N"/> (the same at twice the harmonic), less <paramref name="background"/> photons spread
    /// as <paramref name="flat"/> (the normalised phasor of a flat window). The covariance is that of the photons'
    /// mean: per photon E[cos²] = (1 + Re P₂)/2, E[sin²] = (1 − Re P₂)/2, E[cos sin] = Im P₂/2.
    /// </summary>
    public static Phasor FromSums(double photons, Complex sumN, Complex sum2N, double background, Complex flat)
    {
        double net = photons - background;
        if (!(photons > 0) || !(net > 0)) return new Phasor(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, photons);
        var p = (sumN - background * flat) / net;
        Complex r1 = sumN / photons, r2 = sum2N / photons;
        double scale = photons / (net * net);
        double gg = (0.5 * (1 + r2.Real) - r1.Real * r1.Real) * scale;
        double ss = (0.5 * (1 - r2.Real) - r1.Imaginary * r1.Imaginary) * scale;
        double gs = (0.5 * r2.Imaginary - r1.Real * r1.Imaginary) * scale;
        return new Phasor(p.Real, p.Imaginary, gg, ss, gs, photons);
    }

    /// <summary>The phasor multiplied by <paramref name="factor"/>, its covariance turned and scaled alike.</summary>
    public Phasor Calibrate(Complex factor)
    {
        double a = factor.Real, b = factor.Imaginary;
        // (g, s) ↦ (a g − b s, b g + a s): the covariance goes through the same matrix on both sides.
        double gg = a * a * _gg - 2 * a * b * _gs + b * b * _ss;
        double ss = b * b * _gg + 2 * a * b * _gs + a * a * _ss;
        double gs = a * b * (_gg - _ss) + (a * a - b * b) * _gs;
        return new Phasor(a * G - b * S, b * G + a * S, gg, ss, gs, Photons);
    }

    /// <summary>The lifetime from the phase, s/(g ω).</summary>
    public double PhaseLifetime(double omega) => S / (G * omega);

    /// <summary>The phase lifetime's standard error.</summary>
    public double PhaseLifetimeError(double omega)
        => Error(-S / (G * G * omega), 1 / (G * omega));

    /// <summary>The lifetime from the modulation, √(1/m² − 1)/ω with m² = g² + s².</summary>
    public double ModulationLifetime(double omega) => Math.Sqrt(1 / (G * G + S * S) - 1) / omega;

    /// <summary>The modulation lifetime's standard error.</summary>
    public double ModulationLifetimeError(double omega)
    {
        double m2 = G * G + S * S, root = Math.Sqrt(1 / m2 - 1);
        // ∂τ/∂g = −g / (ω √(1/m² − 1) m⁴), and alike in s.
        double k = -1 / (omega * root * m2 * m2);
        return Error(k * G, k * S);
    }

    private double Error(double dg, double ds) => Math.Sqrt(Math.Max(0, dg * dg * _gg + 2 * dg * ds * _gs + ds * ds * _ss));

    /// <summary>
    /// The time zero of a decay, in channels: the edge of its steepest rise between two channels, refined by a
    /// parabola through the rises on either side.
    /// </summary>
    public static double TimeZero(int[] photons)
    {
        ArgumentNullException.ThrowIfNull(photons);
        if (photons.Length < 2) return 0;
        int best = 0;
        for (int c = 1; c + 1 < photons.Length; c++)
            if (photons[c + 1] - photons[c] > photons[best + 1] - photons[best]) best = c;
        double zero = best + 1;
        if (best > 0 && best + 2 < photons.Length)
        {
            double left = photons[best] - photons[best - 1], mid = photons[best + 1] - photons[best];
            double right = photons[best + 2] - photons[best + 1], bend = left - 2 * mid + right;
            if (bend < 0) zero += 0.5 * (left - right) / bend;
        }
        return zero;
    }

    /// <summary>The factor that takes a <paramref name="measured"/> reference phasor to <paramref name="expected"/>.</summary>
    public static Complex Calibration(Complex measured, double expected) => expected / measured;
}

/// <summary>
/// The fractions of components of known lifetimes in phasors taken at several harmonics: the least-squares solution of
/// Σ f_k/(1 − iω_n τ_k) = P_n over the harmonics, with Σ f_k = 1 as one more equation.
/// </summary>
public sealed class PhasorFractions
{
    private readonly double[] _qr, _tau, _rhs;
    private readonly int[] _perm;
    private readonly int _rank, _rows, _components;

    /// <param name="lifetimes">The components' lifetimes, in the units of 1/ω.</param>
    /// <param name="omegas">The angular frequency of every harmonic the phasors are taken at.</param>
    public PhasorFractions(double[] lifetimes, double[] omegas)
    {
        ArgumentNullException.ThrowIfNull(lifetimes);
        ArgumentNullException.ThrowIfNull(omegas);
        int k = _components = lifetimes.Length, rows = _rows = 2 * omegas.Length + 1;
        if (k < 1) throw new ArgumentException("no lifetimes", nameof(lifetimes));
        if (k > rows) throw new ArgumentException($"{k} lifetimes for {rows} equations", nameof(lifetimes));
        _qr = new double[rows * k];
        var a = _qr.AsSpan().AsSpan2D(rows, k);
        for (int c = 0; c < k; c++)
        {
            for (int n = 0; n < omegas.Length; n++)
            {
                double wt = omegas[n] * lifetimes[c], d = 1 / (1 + wt * wt);
                a[2 * n, c] = d;
                a[2 * n + 1, c] = wt * d;
            }
            a[rows - 1, c] = 1;
        }
        _tau = new double[k];
        _perm = new int[k];
        _rank = Runtime.Numerics.MathX.QR(a, _tau, _perm);
        _rhs = new double[rows];
    }

    /// <summary>
    /// The fractions of the phasors <paramref name="harmonics"/>, one per omega; NaN where one is not finite. With
    /// <paramref name="clip"/> negative fractions are set to zero and the rest scaled to sum to one.
    /// </summary>
    public void Solve(Phasor[] harmonics, double[] fractions, double[] scratch, bool clip)
    {
        if (harmonics.Length != _rows / 2 || fractions.Length != _components || scratch.Length != _components)
            throw new ArgumentException("Shapes differ.");
        for (int n = 0; n < harmonics.Length; n++)
        {
            _rhs[2 * n] = harmonics[n].G;
            _rhs[2 * n + 1] = harmonics[n].S;
            if (!double.IsFinite(harmonics[n].G) || !double.IsFinite(harmonics[n].S))
            {
                fractions.AsSpan().Fill(double.NaN);
                return;
            }
        }
        _rhs[^1] = 1;
        Runtime.Numerics.MathX.QRSolve(_qr.AsSpan().AsReadOnlySpan2D(_rows, _components), _tau, _perm, _rank, _rhs, scratch);
        if (clip)
        {
            double sum = 0;
            for (int k = 0; k < scratch.Length; k++) sum += scratch[k] = Math.Max(0, scratch[k]);
            if (sum > 0) for (int k = 0; k < scratch.Length; k++) scratch[k] /= sum;
        }
        scratch.CopyTo(fractions, 0);
    }
}
