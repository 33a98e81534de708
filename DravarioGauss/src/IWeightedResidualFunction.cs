using Dravario.Runtime;
using System;

namespace Dravario.Gauss;

/// <summary>
/// Residuals with their own per-bin weights, the objective their weighted sum of squares.
/// </summary>
public interface IWeightedResidualFunction : IResidualFunction
{
    /// <summary>As <see cref="IResidualFunction.Evaluate(ReadOnlySpan{double}, Span{double}, Span2D{double})"/>, the per-bin weights filled.</summary>
    void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j, Span<double> w);
}
