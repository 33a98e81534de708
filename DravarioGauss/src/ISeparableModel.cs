using Dravario.Runtime;
using System;

namespace Dravario.Gauss;

/// <summary>
/// A model of the form g(bin) = Σᵢ λᵢ Sᵢ(bin; θ): each shape a function of θ alone, each amplitude λ entering
/// linearly. The structure the variable-projection objective is built on.
/// </summary>
public interface ISeparableModel
{
    /// <summary>The number of shapes.</summary>
    int Shapes { get; }

    /// <summary>The number of nonlinear parameters θ.</summary>
    int Parameters { get; }

    /// <summary>The number of bins.</summary>
    int Bins { get; }

    /// <summary>The non-zero first derivatives: each pair a shape and the parameter it depends on.</summary>
    ReadOnlySpan<(int Shape, int Term)> Pairs { get; }

    /// <summary>
    /// Evaluate every shape and every non-zero first derivative at θ: shapes[s, ·] the bins of shape s,
    /// derivatives[t, ·] those of pair t.
    /// </summary>
    void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives);
}
