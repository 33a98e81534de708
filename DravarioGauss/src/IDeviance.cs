using Dravario.Runtime;
using System;

namespace Dravario.Gauss;

/// <summary>
/// A fitted model's deviance as residuals, with its Fisher information.
/// </summary>
public interface IDeviance : IResidualFunction
{
    /// <summary>The number of observations.</summary>
    int Observations { get; }

    /// <summary>
    /// Whether the dispersion is known a priori; <see langword="false"/> when it is estimated from the residuals.
    /// </summary>
    bool KnownDispersion { get; }

    /// <summary>
    /// Compute the Fisher information at x.
    /// </summary>
    void Fisher(ReadOnlySpan<double> x, Span2D<double> information);
}
