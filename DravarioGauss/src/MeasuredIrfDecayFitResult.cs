using System;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>The fitted background, amplitudes, shift, reference lifetime and lifetimes, with their errors.</summary>
public readonly struct MeasuredIrfDecayFitResult {
	private readonly double[] _parameters;
	private readonly double[] _errors;
	private readonly double[] _covariance;

	internal MeasuredIrfDecayFitResult(FitOutcome outcome, double[] parameters, double[] errors, double[] covariance)
		=> (Outcome, _parameters, _errors, _covariance) = (outcome, parameters, errors, covariance);

	/// <summary>The underlying outcome.</summary>
	public FitOutcome Outcome { get; }

	/// <summary>How the solver stopped.</summary>
	public Termination Termination => Outcome.Termination;

	/// <summary>The components fitted.</summary>
	public int Components => (_parameters.Length - 3) / 2;

	/// <summary>The background.</summary>
	public double Background => _parameters[0];

	/// <summary>The component <paramref name="k" />'s amplitude.</summary>
	public double Amplitude(int k) => _parameters[1 + Component(k)];

	/// <summary>The IRF's delay, in channels.</summary>
	public double Shift => _parameters[1 + Components];

	/// <summary>The reference lifetime.</summary>
	public double ReferenceLifetime => _parameters[2 + Components];

	/// <summary>The component <paramref name="k" />'s lifetime.</summary>
	public double Lifetime(int k) => _parameters[3 + Components + Component(k)];

	/// <summary>The background's error.</summary>
	public double BackgroundError => _errors[0];

	/// <summary>The component <paramref name="k" />'s amplitude's error.</summary>
	public double AmplitudeError(int k) => _errors[1 + Component(k)];

	/// <summary>The shift's error.</summary>
	public double ShiftError => _errors[1 + Components];

	/// <summary>The reference lifetime's error.</summary>
	public double ReferenceLifetimeError => _errors[2 + Components];

	/// <summary>The component <paramref name="k" />'s lifetime's error.</summary>
	public double LifetimeError(int k) => _errors[3 + Components + Component(k)];

	/// <summary>The background, amplitudes, the shift, the reference lifetime and the lifetimes.</summary>
	public ReadOnlySpan<double> Parameters => _parameters;

	/// <summary>Their errors.</summary>
	public ReadOnlySpan<double> Errors => _errors;

	/// <summary>The covariance of the parameters <paramref name="i" /> and <paramref name="j" />.</summary>
	public double Covariance(int i, int j) => _covariance[i * _parameters.Length + j];

	/// <summary>The fraction of the amplitudes' sum that is component <paramref name="k" />'s.</summary>
	public double Fraction(int k) {
		// This is called only to check the range of k.
		Component(k);
		double total = 0;
		for (int i = 0; i < Components; i++) total += Amplitude(i);
		// A zero sum of amplitudes gives a non-finite fraction.
		return Amplitude(k) / total;
	}

	/// <summary>The standard error of <see cref="Fraction(int)" />, propagated from the amplitudes' covariance.</summary>
	public double FractionError(int k) {
		Component(k);
		int n = Components;
		double total = 0;
		for (int i = 0; i < n; i++) total += Amplitude(i);
		double variance = 0;
		for (int i = 0; i < n; i++) {
			// This is the gradient of A_k/Σ by A_i: (δ_ik·Σ − A_k)/Σ².
			double wi = ((i == k ? total : 0) - Amplitude(k)) / (total * total);
			for (int j = 0; j < n; j++) {
				double wj = ((j == k ? total : 0) - Amplitude(k)) / (total * total);
				// The amplitudes sit at parameter indices 1 … Components, after the background.
				variance += wi * Covariance(1 + i, 1 + j) * wj;
			}
		}
		// Rounding can make the quadratic form slightly negative, so it is floored at zero before
		// the root.
		return Math.Sqrt(Math.Max(0, variance));
	}

	private int Component(int k) => DecayComponents.Component(k, Components);
}
