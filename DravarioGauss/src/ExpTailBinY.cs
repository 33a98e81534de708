using System.Runtime.CompilerServices;

namespace Dravario.Gauss;

/// <summary>A decay's share of a bin of width w from t: e^(-t/τ) − e^(-(t + w)/τ).</summary>
internal readonly struct ExpTailBinY
{
    /// <summary>
    /// x1 = −1/τ and x2 = 1 − e^(-w/τ), so a bin costs one exponential of t; for w = 1 this matches
    /// ExpTailY.
    /// </summary>
    private readonly double x1, x2;

    public ExpTailBinY(double tau, double w)
    {
        x1 = -1 / tau;
        var one = Math.Exp(-1 * w / tau);
        var two = -1 * one;
        x2 = 1 + two;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Eval(Span<double> result, double t)
    {
        var one = Math.Exp(t * x1);
        var tmp2 = one * x2;

        result[0] = tmp2;
    }
}
