using System;

namespace Dravario.Gauss;

/// <summary>
/// A trust-region step solver.
/// </summary>
internal interface IStepSolver
{
    /// <summary>
    /// Prepare the Jacobian, the weights and the residuals at the accepted point.
    /// </summary>
    void Prepare(Runtime.ReadOnlySpan2D<double> j, ReadOnlySpan<double> w, ReadOnlySpan<double> r, System.Threading.Tasks.ParallelOptions parallel);

    /// <summary>Solve for the damped step at μ, given the scaling d, the gradient g and the active set.</summary>
    bool Solve(ReadOnlySpan<double> d, double mu, ReadOnlySpan<double> g, ReadOnlySpan<bool> active, Span<double> step);

    /// <summary>The quadratic model's value at the step.</summary>
    double Quadratic(ReadOnlySpan<double> step);
}
