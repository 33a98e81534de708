using Dravario.Runtime;
using System;

namespace Dravario.Gauss;

/// <summary>
/// A vector of residuals r(x) with their Jacobian ∂r/∂x at a parameter point.
/// </summary>
/// <remarks>
/// The Jacobian has shape (parameters, residuals), ∂ r_k/∂ x_p at entry (p, k).
/// </remarks>
public interface IResidualFunction
{
    /// <summary>The number of parameters P.</summary>
    int Parameters { get; }

    /// <summary>The number of residuals R.</summary>
    int Residuals { get; }

    /// <summary>Both evaluations at x, the residuals r(x) filled and the Jacobian ∂r/∂x written.</summary>
    void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j);

    /// <summary>Residuals only.</summary>
    void Evaluate(ReadOnlySpan<double> x, Span<double> r);
}
