namespace Dravario.Gauss;

/// <summary>What a lognormal fit found: the background, then per component amplitude, lifetime and width, each with
/// its standard error. Components are counted as <see cref="DecayComponents"/> orders them.</summary>
public readonly struct LognormalFitResult {
	readonly double[] _parameters;
	readonly double[] _errors;

	internal LognormalFitResult(FitOutcome outcome, double[] parameters, double[] errors) {
		Outcome     = outcome;
		_parameters = parameters;
		_errors     = errors;
	}

	public FitOutcome Outcome { get; }

	public Termination Termination => Outcome.Termination;

	/// <summary>
	/// Parameters always holds 1 + 3C values, so C = (length − 1) / 3. For example, 7 values give 2
	/// components.
	/// </summary>
	public int Components => (_parameters.Length - 1) / 3;

	/// <summary>The Poisson deviance, twice the final cost.</summary>
	public double Deviance => 2 * Outcome.FinalCost;

	public double Background => _parameters[0];

	/// <summary>
	/// The index k goes through DecayComponents, so that it matches the order in which Run sorted
	/// the components.
	/// </summary>
	public double Amplitude(int k) => _parameters[1 + Component(k)];

	public double Lifetime(int k) => _parameters[1 + Components + Component(k)];

	public double Width(int k) => _parameters[1 + 2 * Components + Component(k)];

	public double BackgroundError => _errors[0];

	public double AmplitudeError(int k) => _errors[1 + Component(k)];

	public double LifetimeError(int k) => _errors[1 + Components + Component(k)];

	public double WidthError(int k) => _errors[1 + 2 * Components + Component(k)];

	/// <summary><c>background, A₁…A_C, τ₁…τ_C, w₁…w_C</c>.</summary>
	public ReadOnlySpan<double> Parameters => _parameters;

	/// <summary>The standard errors, in the order of <see cref="Parameters"/>.</summary>
	public ReadOnlySpan<double> Errors => _errors;

	int Component(int k) => DecayComponents.Component(k, Components);
}
