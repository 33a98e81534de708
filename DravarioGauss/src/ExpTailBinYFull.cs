using System.Runtime.CompilerServices;

namespace Dravario.Gauss;

/// <summary>A decay's share Y(τ) of a bin of width w from t and 𝜕Y/𝜕τ: Y = e^(-t/τ) − e^(-(t + w)/τ).</summary>
internal readonly struct ExpTailBinYFull
{
    /// <summary>
    /// Adds x3 = −w·e^(-w/τ) and x4 = 1/τ², giving 𝜕Y/𝜕τ = e^(-t/τ)·(t·(1 − e^(-w/τ)) −
    /// w·e^(-w/τ))/τ².
    /// </summary>
    private readonly double x1, x2, x3, x4;

    public ExpTailBinYFull(double tau, double w)
    {
        x1 = -1 / tau;
        var twoA = -1 * w;
        var one = Math.Exp(twoA / tau);
        var two = -1 * one;
        x2 = 1 + two;
        x3 = twoA * one;
        x4 = 1 / (tau * tau);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Eval(Span<double> result, double t)
    {
        var one = Math.Exp(t * x1);
        var tmp2 = one * x2;
        var tmp3 = t * x2 + x3;
        var tmp4 = one * tmp3 * x4;

        result[0] = tmp2;
        result[1] = tmp4;
    }
}
