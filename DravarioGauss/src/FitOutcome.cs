namespace Dravario.Gauss;

/// <summary>The optimizer's outcome.</summary>
public readonly record struct FitOutcome(Termination Termination, int Iterations, int Evaluations, double InitialCost, double FinalCost);
