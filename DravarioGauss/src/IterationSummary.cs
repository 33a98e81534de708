namespace Dravario.Gauss;

/// <summary>
/// What one iteration of the optimiser produced.
/// </summary>
public readonly record struct IterationSummary(
    int Iteration,
    double Cost,
    double CostChange,
    double GradientMaxNorm,
    double StepNorm,
    double GainRatio,
    double Damping,
    bool Accepted);
