/*
 * Computes the share of an exponential decay of lifetime τ that falls in unit-width bin j,
 * e^(-j/τ) − e^(-(j+1)/τ), and for the full variant also its τ derivative. ExpTailTerm scales that
 * share by the amplitude A over requested bins counted from Before. Each constructor precomputes
 * the per-lifetime constants, so Eval costs one Exp per bin.
 */
using System.Runtime.CompilerServices;
using Dravario.Runtime;

namespace Dravario.Gauss;

internal readonly struct ExpTailY
{
    private readonly double x1, x2;

    public ExpTailY(double tau)
    {
        x1 = -1 / tau;
        // The share factors as e^(-(j+1)/τ)·(e^(1/τ) − 1), so x2 holds the second factor; for τ =
        // 1 and j = 0 it gives e^(-1)·(e − 1) ≈ 0.632.
        var one = Math.Exp(1 / tau);
        x2 = -1 + one;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Eval(Span<double> result, double j)
    {
        var one = Math.Exp((1 + j) * x1);
        var tmp2 = one * x2;

        result[0] = tmp2;
    }
}

internal readonly struct ExpTailYFull
{
    private readonly double x1, x2, x3;

    public ExpTailYFull(double tau)
    {
        x1 = -1 / tau;
        var one = Math.Exp(1 / tau);
        x2 = -1 + one;
        x3 = 1 / (tau * tau);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Eval(Span<double> result, double j)
    {
        var one = Math.Exp((1 + j) * x1);
        var tmp2 = one * x2;
        // tmp4·one·x3 expands to (j·e^(-j/τ) − (j+1)·e^(-(j+1)/τ)) / τ², which is 𝜕/𝜕τ of the
        // share.
        var tmp3 = j * x2;
        var tmp4 = -1 + tmp3;
        var tmp5 = one * tmp4 * x3;

        result[0] = tmp2;
        result[1] = tmp5;
    }
}

public sealed class ExpTailTerm(int before, int tail) : IModel
{
    /// <summary>(A, τ)</summary>
    public int Parameters => 2;
    public int Bins => Before + Tail;
    /// <summary>The baseline bins before the first exponential bin (≥ 0).</summary>
    public int Before { get; } = before >= 0 ? before : throw new ArgumentOutOfRangeException(nameof(before), before, "must be >= 0");
    /// <summary>The exponential bins from the baseline bin on (> 0).</summary>
    public int Tail { get; } = tail > 0 ? tail : throw new ArgumentOutOfRangeException(nameof(tail), tail, "must be > 0");

    /// <summary>Evaluates the term.</summary>
    /// <param name="x">(A, τ).</param>
    /// <param name="bins">The requested bins, in increasing order.</param>
    /// <param name="g">Receives A·(e^(-j/τ) − e^(-(j + 1)/τ)) for the bins at or past the baseline.</param>
    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g)
    {
        ModelShape.Check(this, x, bins, g.Length);

        var exp = new ExpTailY(x[1]);
        Span<double> result = stackalloc double[1];

        for (var i = 0; i < bins.Length; ++i)
        {
            // Bins are shifted so that the first exponential bin is j = 0; baseline bins give
            // negative j.
            var j = bins[i] - Before;
            if (j < 0)
            {
                g[i] = 0;
                continue;
            }
            exp.Eval(result, j);

            g[i] = x[0] * result[0];
        }
    }

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g, Span2D<double> dg)
    {
        ModelShape.Check(this, x, bins, g.Length);
        ModelShape.Check(this, dg, g.Length);

        // τ = x[1] is fixed across the bins, so the constants are formed once per call.
        var e = new ExpTailYFull(x[1]);
        Span<double> r = stackalloc double[2];

        for (var k = 0; k < bins.Length; ++k)
            Put(in e, x[0], bins[k] - Before, k, r, g, dg);
    }

    private static void Put(in ExpTailYFull e, double a, int j, int k, Span<double> r, Span<double> g, Span2D<double> dg)
    {
        if (j < 0)
        {
            g[k] = 0;
            // The term is zero before the baseline, so both its A and τ derivatives are zero too.
            dg[0, k] = dg[1, k] = 0;
            return;
        }
        e.Eval(r, j);
        g[k] = a * r[0];
        dg[0, k] = r[0];
        // g = A·Y(τ), so 𝜕g/𝜕A is Y and 𝜕g/𝜕τ is A·𝜕Y/𝜕τ.
        dg[1, k] = a * r[1];
    }
}
