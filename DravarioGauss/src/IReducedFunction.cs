using Dravario.Runtime;
using System;

namespace Dravario.Gauss;

/// <summary>
/// A real-valued function of a parameter vector, with its gradient and its curvature.
/// </summary>
public interface IReducedFunction
{
    /// <summary>The number of parameters.</summary>
    int Parameters { get; }

    /// <summary>Value at x.</summary>
    double Evaluate(ReadOnlySpan<double> x);

    /// <summary>Value, gradient and curvature at x, the gradient and the curvature to be filled.</summary>
    double Evaluate(ReadOnlySpan<double> x, Span<double> gradient, Span2D<double> curvature);
}
