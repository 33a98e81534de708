/*
 * Computes the amplitude-scaled mass of the GaussIrfDecay lineshape in each requested bin, with
 * x[0] as the amplitude and x[1..3] passed to the lineshape. Each bin's mass comes from
 * GaussIrfDecay.Mass applied to what Edge fills at the bin's two boundaries. The second overload
 * also fills derivatives, taking per-parameter entries from the same edges.
 */
using System;
using System.Runtime.CompilerServices;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>The <see cref="GaussIrfDecay"/> lineshape as a model term, with its own amplitude
/// parameter in front of the lineshape's three.</summary>
public sealed class GaussIrfDecayTerm : IModel
{
    public GaussIrfDecayTerm(int bins)
    {
        if (bins < 1)
            throw new ArgumentOutOfRangeException(nameof(bins), bins, "must be > 0");
        Bins = bins;
    }

    public int Parameters => 4;

    public int Bins { get; }

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g)
    {
        ModelShape.Check(this, x, bins, g.Length);
        var lineshape = new GaussIrfDecay(x[1], x[2], x[3]);
        Span<double> lower = stackalloc double[2];
        Span<double> upper = stackalloc double[2];
        for (int i = 0; i < bins.Length; ++i)
        {
            lineshape.Edge(bins[i], lower);
            lineshape.Edge(bins[i] + 1, upper);
            // Bin b spans edges b and b+1, so each interior edge is computed twice, once per
            // neighbouring bin.
            g[i] = x[0] * GaussIrfDecay.Mass(lower, upper);
        }
    }

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g,
                         Span2D<double> dg)
    {
        ModelShape.Check(this, x, bins, g.Length);
        ModelShape.Check(this, dg, g.Length);
        var lineshape = new GaussIrfDecay(x[1], x[2], x[3]);
        // Five slots rather than two, so Edge also supplies the entries differenced below.
        Span<double> lower = stackalloc double[5];
        Span<double> upper = stackalloc double[5];
        for (int i = 0; i < bins.Length; ++i)
        {
            lineshape.Edge(bins[i], lower);
            lineshape.Edge(bins[i] + 1, upper);
            double mass = GaussIrfDecay.Mass(lower, upper);
            g[i] = x[0] * mass;
            // The amplitude derivative is the unscaled mass, since g is linear in x[0].
            dg[0, i] = mass;
            // Parameter x[j] reads edge entry 1+j; for example, x[1] uses entry 2 and x[3] uses
            // entry 4.
            for (int j = 1; j < 4; ++j)
                dg[j, i] = x[0] * (upper[1 + j] - lower[1 + j]);
        }
    }
}
