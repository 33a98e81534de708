using Dravario.Runtime;
using System;

namespace Dravario.Gauss;

/// <summary>
/// A parametric model of binned counts: the expected counts g(θ) at parameter vector θ, with the Jacobian ∂g/∂θ
/// where the model is differentiable.
/// </summary>
public interface IModel
{
    /// <summary>The number of free parameters.</summary>
    int Parameters { get; }

    /// <summary>The number of bins.</summary>
    int Bins { get; }

    /// <summary>
    /// Evaluate the model: the expected count of each bin at x into g.
    /// </summary>
    /// <param name="x">The parameter vector.</param>
    /// <param name="bins">The bins.</param>
    /// <param name="g">Output the expected counts, one per bin.</param>
    void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g);

    /// <summary>
    /// Evaluate the model value and its parameter Jacobian together, the expected counts into g and dg/dθ into dg,
    /// one row per parameter.
    /// </summary>
    void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g, Span2D<double> dg);
}
