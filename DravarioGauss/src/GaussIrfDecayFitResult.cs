using System;
using Dravario.Runtime.Histogram;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// The result of a decay fit with a Gaussian instrument response: the parameters laid out as
/// background, the components' amplitudes, shift and the components' lifetimes, with their errors,
/// covariance and deviance.
/// </summary>
public readonly struct GaussIrfDecayFitResult {
    private readonly double[] _parameters;
    private readonly double[] _errors;
    private readonly double[] _covariance;

    internal GaussIrfDecayFitResult(FitOutcome outcome, GaussIrf irf, double[] parameters, double[] errors, double[] covariance, double deviance) {
        Outcome = outcome;
        Irf = irf;
        _parameters = parameters;
        _errors = errors;
        _covariance = covariance;
        Deviance = deviance;
    }

    public FitOutcome Outcome { get; }
    /// <summary>How the fit stopped.</summary>
    public Termination Termination => Outcome.Termination;
    /// <summary>The fit's final deviance.</summary>
    public double Deviance { get; }
    /// <summary>The instrument response.</summary>
    public GaussIrf Irf { get; }
    /// <summary><c>(parameters.Length − 2) / 2</c>.</summary>
    public int Components => (_parameters.Length - 2) / 2;

    /// <summary><c>p[0]</c>.</summary>
    public double Background => _parameters[0];
    /// <summary><c>p[1 + k]</c>.</summary>
    public double Amplitude(int k) => _parameters[1 + Component(k)];
    /// <summary><c>p[1 + comps]</c>.</summary>
    public double Shift => _parameters[1 + Components];
    /// <summary><c>p[2 + comps + k]</c>.</summary>
    public double Lifetime(int k) => _parameters[2 + Components + Component(k)];

    /// <summary>The error of <see cref="Background"/>.</summary>
    public double BackgroundError => _errors[0];
    public double AmplitudeError(int k) => _errors[1 + Component(k)];
    public double ShiftError => _errors[1 + Components];
    public double LifetimeError(int k) => _errors[2 + Components + Component(k)];

    /// <summary>All parameters: background, amplitudes, shift, lifetimes (<c>2 + 2·comps</c>).</summary>
    public ReadOnlySpan<double> Parameters => _parameters;
    /// <summary>The parameters' errors, in the same order.</summary>
    public ReadOnlySpan<double> Errors => _errors;

    /// <summary><c>covariance(i, j)</c>, row-major over a <c>parameters.Length</c> square matrix.</summary>
    public double Covariance(int i, int j) => _covariance[i * _parameters.Length + j];

    /// <summary><c>amplitude(k)</c>'s fraction <c>p[1 + k] / Σj p[1 + j]</c>.</summary>
    public double Fraction(int k) {
        Component(k);
        double total = 0;
        for (int j = 0; j < Components; j++) total += Amplitude(j);
        // A zero sum of amplitudes gives NaN or an infinite fraction.
        return Amplitude(k) / total;
    }

    /// <summary>The fraction's error from the amplitudes' block of <see cref="Covariance"/>, through its Jacobian.</summary>
    public double FractionError(int k) {
        // Called only for its range check on k.
        Component(k);
        int comps = Components;
        double total = 0;
        for (int j = 0; j < comps; j++) total += Amplitude(j);
        // ∂(a_k / Σ)/∂a_j = (δ_jk·Σ − a_k) / Σ²
        double variance = 0;
        for (int i = 0; i < comps; i++) {
            double left = ((i == k ? total : 0) - Amplitude(k)) / (total * total);
            for (int j = 0; j < comps; j++) {
                double right = ((j == k ? total : 0) - Amplitude(k)) / (total * total);
                // This is the quadratic form J·C·Jᵀ over the amplitude block, whose rows and
                // columns are offset by 1 past the background.
                variance += left * Covariance(1 + i, 1 + j) * right;
            }
        }
        // Rounding can make the variance slightly negative, so it is clamped to zero before the
        // square root.
        return Math.Sqrt(Math.Max(0, variance));
    }

    private int Component(int k) => DecayComponents.Component(k, Components);
}
