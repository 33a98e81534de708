namespace Dravario.Gauss;

/// <summary>
/// The outcome of a Gaussian fit with the parameters <c>(μ, σ)</c> it found and their errors.
/// </summary>
public readonly record struct GaussianFitResult(
    FitOutcome Outcome, GaussianParameters Parameters, GaussianParameters Errors) {

    /// <summary>
    /// These forward to Outcome, Parameters and Errors, so they hold no state of their own.
    /// </summary>
    public Termination Termination => Outcome.Termination;
    public double Mu => Parameters.Mu;
    public double Sigma => Parameters.Sigma;
    public double MuError => Errors.Mu;
    public double SigmaError => Errors.Sigma;
}
