/*
 * Extends Random with exponential, Gaussian and Poisson draws and with seeds derived from a seed
 * and a stream. NextGaussian keeps the second value of each pair in _spare for the next call.
 * NextPoisson multiplies uniforms for means below 10 and uses rejection sampling with LogGamma for
 * larger means.
 */
using System;

namespace Dravario.Runtime;

public class RandomX : Random
{
    public const double FwhmToSigma = 0.42466090014400953; // 1/(2*sqrt(2*ln 2))

    private static readonly double[] Lanczos = [
        0.99999999999980993,
        676.5203681218851,
        -1259.1392167224028,
        771.32342877765313,
        -176.61502916214059,
        12.507343278686905,
        -0.13857109526572012,
        9.9843695780195716e-6,
        1.5056327351493116e-7
    ];

    private double _spare;
    private bool _hasSpare;

    public RandomX() { }
    public RandomX(int seed) : base(seed) { }
    public RandomX(int seed, int stream) : base(DeriveSeed(seed, stream)) { }

    internal static int DeriveSeed(int seed, int stream)
    {
        unchecked
        {
            // Unchecked arithmetic wraps on overflow; stream + 1 makes stream 0 still change the
            // seed, and the shift-xor-multiply rounds mix the bits.
            var x = seed + (int)0x9E3779B9u * (stream + 1);
            var hash = (x ^ (int)((uint)x >> 16)) * unchecked((int)0x85EBCA6B);
            hash = (hash ^ (int)((uint)hash >> 13)) * unchecked((int)0xC2B2AE35);
            return hash ^ (int)((uint)hash >> 16);
        }
    }

    // Not in base Random
    public double NextExponential(double mean) => -mean * Math.Log(1.0 - NextDouble());

    public double NextGaussian(double sigma)
    {
        // The spare is stored unscaled, so it takes this call's sigma.
        if (_hasSpare) {
            _hasSpare = false;
            return _spare * sigma;
        }

        double x, y, r;
        do {
            x = 2.0 * NextDouble() - 1.0;
            y = 2.0 * NextDouble() - 1.0;
            r = x * x + y * y;
        } while (r >= 1.0 || r == 0.0);

        var f = Math.Sqrt(-2.0 * Math.Log(r) / r);
        _spare = y * f;
        _hasSpare = true;
        return x * f * sigma;
    }

    public int NextPoisson(double mean)
    {
        if (mean >= 10.0)
            return Ptrs(mean);

        // For mean 0, l is 1, so the first draw ends the loop and 0 is returned.
        var l = Math.Exp(-mean);
        var k = 0;
        double p = 1;
        do {
            k++;
            p *= NextDouble();
        } while (p > l);
        return k - 1;
    }

    private int Ptrs(double mean)
    {
        var sm = Math.Sqrt(mean);
        var lm = Math.Log(mean);
        var b = 0.931 + 2.53 * sm;
        var a = -0.059 + 0.02483 * b;
        var invAlpha = 1.1239 + 1.1328 / (b - 3.4);
        var vr = 0.9277 - 3.6224 / (b - 2.0);

        while (true) {
            var u = NextDouble() - 0.5;
            var v = NextDouble();
            var us = 0.5 - Math.Abs(u);
            var k = (int)Math.Floor((2.0 * a / us + b) * u + mean + 0.43);

            if (us >= 0.07 && v <= vr) return k;
            if (k < 0 || (us < 0.013 && v > us)) continue;
            // This is the exact test against the log Poisson probability k ln(mean) - mean - ln
            // k!.
            if (Math.Log(v) + Math.Log(invAlpha) - Math.Log(a / (us * us) + b) <= -mean + k * lm - LogGamma(k + 1))
                return k;
        }
    }

    private static double LogGamma(double z)
    {
        // Shifting z down by one makes the series yield ln Gamma of the given z.
        z--;
        var x = Lanczos[0];
        for (var i = 1; i < Lanczos.Length; i++) x += Lanczos[i] / (z + i);
        var t = z + 7.5;
        return 0.5 * Math.Log(2 * Math.PI) + (z + 0.5) * Math.Log(t) - t + Math.Log(x);
    }
}
