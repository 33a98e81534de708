/*
 * Turns an inner model into one with a bin fewer, whose bin k is the mean of inner bins k and k+1,
 * and whose Jacobian column k averages the inner columns k and k+1. Each call first evaluates the
 * inner model over all its bins into scratch fields, then reads neighbouring pairs, so calls on
 * one instance must not overlap.
 */
using System;
using System.Runtime.CompilerServices;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// A model whose bins are the means of each two neighbouring bins of an inner model; the Jacobian is
/// the mean of the two too.
/// </summary>
internal sealed class EdgeMeanModel : IModel {
    private readonly IModel _inner;
    private readonly double[] _g;
    private readonly double[] _dg;

    public EdgeMeanModel(IModel inner) {
        ArgumentNullException.ThrowIfNull(inner);
        // One inner bin leaves no pair to average.
        if (inner.Bins < 2) throw new ArgumentException("no edge between bins", nameof(inner));
        _inner = inner;
        _g = new double[inner.Bins];
        _dg = new double[inner.Parameters * inner.Bins];
    }

    public int Parameters => _inner.Parameters;
    public int Bins => _inner.Bins - 1;

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g) {
        ModelShape.Check(this, x, bins, g.Length);
        _inner.Evaluate(x, _g);
        for (int k = 0; k < bins.Length; k++) g[k] = 0.5 * (_g[bins[k]] + _g[bins[k] + 1]);
    }

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g, Span2D<double> dg) {
        ModelShape.Check(this, x, bins, g.Length);
        ModelShape.Check(this, dg, g.Length);
        int p = Parameters;
        // Views the flat scratch as one row per parameter over every inner bin.
        Span2D<double> inner = _dg.AsSpan().AsSpan2D(p, _inner.Bins);
        _inner.Evaluate(x, _g, inner);
        for (int k = 0; k < bins.Length; k++) {
            int i = bins[k];
            g[k] = 0.5 * (_g[i] + _g[i + 1]);
            for (int c = 0; c < p; c++) dg[c, k] = 0.5 * (inner[c, i] + inner[c, i + 1]);
        }
    }
}
