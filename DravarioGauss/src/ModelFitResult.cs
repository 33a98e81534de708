namespace Dravario.Gauss;

/// <summary>
/// The goodness of one fit.
/// </summary>
public readonly record struct ModelFitResult(
    FitOutcome Outcome, int DegreesOfFreedom, double DeviancePerDegree, int Rank)
{
    /// <summary>Why the step ended.</summary>
    public Termination Termination => Outcome.Termination;
}
