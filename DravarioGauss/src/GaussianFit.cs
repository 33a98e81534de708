/*
 * Evaluates a Gaussian integrated over unit bins and scaled so that bins 0 to Bins − 1 together
 * hold Total, and prepares a fit of μ and σ to integer counts. The value-only and
 * value-plus-derivative evaluators split the work the same way: their constructors fold everything
 * that depends only on μ, σ, the bin count and the total into fields once per call, and Eval does
 * the per-bin erf and exp work. The fit side estimates a start from the histogram's shape,
 * validates counts, bounds and guess, and takes the total count as the amplitude.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// A Gaussian in <c>(μ, σ)</c>, integrated over unit bins and normalized to <c>Total</c> counts over
/// <c>[0, Bins)</c>.
/// </summary>
public sealed class GaussianModel : IModel {

    /// <summary>
    /// NaN totals fail the negated test and are rejected along with negatives.
    /// </summary>
    public GaussianModel(int bins, double total) {
        if (bins < 1) throw new ArgumentOutOfRangeException(nameof(bins), bins, "must be > 0");
        if (!(total >= 0)) throw new ArgumentOutOfRangeException(nameof(total), total, "must be >= 0");
        Bins = bins;
        Total = total;
    }

    public int Parameters => 2;
    public int Bins { get; }
    public double Total { get; }

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g) {
        ModelShape.Check(this, x, bins, g.Length);
        // Built once per call, so the per-bin loop only pays for the erf terms.
        var y = new GaussianY(x[0], x[1], Bins, Total);
        // A one-element stack buffer, reused for every requested bin.
        Span<double> one = stackalloc double[1];
        for (int k = 0; k < bins.Length; k++) {
            y.Eval(one, bins[k]);
            g[k] = one[0];
        }
    }

    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g, Span2D<double> dg) {
        ModelShape.Check(this, x, bins, g.Length);
        // The Jacobian has one row per parameter and one column per requested bin.
        ModelShape.Check(this, dg, bins.Length);
        var y = new GaussianYFull(x[0], x[1], Bins, Total);
        Span<double> three = stackalloc double[3];
        for (int k = 0; k < bins.Length; k++) {
            y.Eval(three, bins[k]);
            g[k] = three[0];
            // Row 0 is the derivative in μ, row 1 in σ.
            dg[0, k] = three[1];
            dg[1, k] = three[2];
        }
    }
}

/// <summary><c>(Erf((x3 − i)·x2) − Erf((x1 − i)·x2))·x4</c> for bin <c>i</c>.</summary>
internal readonly struct GaussianY {
    /// <summary>
    /// x4 holds Total over the erf difference across the whole range, so the bins' erf differences
    /// telescope: summed over i = 0..Bins − 1 they give that same difference, and the bins add up
    /// to Total.
    /// </summary>
    private readonly double x1, x2, x3, x4;
    public GaussianY(double mu, double sigma, double n, double total) {
        double a = -1 * 1 + mu, b = 0.7071067811865476 / sigma, c = MathX.Erf(0.7071067811865476 * mu / sigma), d = -1 * n;
        double e = mu + d, f = MathX.Erf(0.7071067811865476 * e / sigma), g = -1 * f + c, h = total / g;
        x1 = a;
        x2 = b;
        x3 = mu;
        x4 = h;
    }
    public void Eval(Span<double> result, double i) {
        // The bin's mass is the erf at its lower edge's distance from μ subtracted from the erf at
        // its upper edge's, times the normalization.
        double a = -1 * i, b = MathX.Erf((a + x1) * x2), e = -1 * b, c = MathX.Erf((a + x3) * x2), d = (e + c) * x4;
        result[0] = d;
    }
}

/// <summary><see cref="GaussianY"/> with its <c>d/dμ</c> and <c>d/dσ</c>.</summary>
internal readonly struct GaussianYFull {
    /// <summary>
    /// Adds to GaussianY's fields the normalization's own derivatives (x5 in μ, x9 in σ) and the
    /// Gaussian-density factors at the two bin edges.
    /// </summary>
    private readonly double x1, x2, x3, x4, x5, x6, x7, x8, x9, x10, x11;
    public GaussianYFull(double mu, double sigma, double n, double total) {
        double a = -1 * 1 + mu, b = 0.7071067811865476 / sigma, c = MathX.Erf(0.7071067811865476 * mu / sigma), d = -1 * n;
        double e = mu + d, f = MathX.Erf(0.7071067811865476 * e / sigma), g = -1 * f + c, h = total / g, i = mu * mu;
        double aj = -0.5 * i, j = sigma * sigma, k = Math.Exp(aj / j), ar = 0.7978845608028654 * k / sigma, l = e * e;
        double m = Math.Exp(-0.5 * l / j), o = -0.7978845608028654 * m / sigma, @as = ar + o, p = -1 * total;
        double at = @as * p, q = g * g, r = at / q, s = -0.5 / j, t = -0.7978845608028654 / sigma;
        double u = 0.7978845608028654 / sigma, ax = 0.7978845608028654 * m * e / j, v = -0.7978845608028654 * mu * k / j;
        double w = ax + v, x = p * w / q, y = 0.7978845608028654 / j, z = -0.7978845608028654 / j;
        x1 = a;
        x2 = b;
        x3 = mu;
        x4 = h;
        x5 = r;
        x6 = s;
        x7 = t;
        x8 = u;
        x9 = x;
        x10 = y;
        x11 = z;
    }
    public void Eval(Span<double> result, double i) {
        double a = -1 * i, b = a + x1, c = MathX.Erf(b * x2), p = -1 * c, d = a + x3, e = MathX.Erf(d * x2), f = p + e, g = f * x4;
        // The μ derivative follows the product rule: the edges' density terms times the
        // normalization, plus the erf difference times the normalization's derivative.
        double q = Math.Exp(b * b * x6), r = q * x7, h = Math.Exp(d * d * x6), j = h * x8, s = (r + j) * x4, k = f * x5, l = s + k;
        // The σ derivative is built the same way, with each edge's density weighted by its
        // distance from μ and the normalization's σ derivative in x9.
        double t = q * b * x10, m = h * d * x11, u = (t + m) * x4, n = f * x9, o = u + n;
        result[0] = g;
        result[1] = l;
        result[2] = o;
    }
}

/// <summary>
/// Fits a Gaussian in <c>(mu, sigma)</c> to a histogram.
/// </summary>
public sealed partial class GaussianFit {

    /// <summary>
    /// Fit creates a fresh GaussianFit for every call, so this fitter is never shared between
    /// calls.
    /// </summary>
    private readonly ModelFit _fit = new();

    /// <summary><c>mu</c> is free, <c>sigma</c> cannot go below zero.</summary>
    public static Bounds DefaultBounds { get; } = new(
        new[] { double.NegativeInfinity, 0.0 },
        new[] { double.PositiveInfinity, double.PositiveInfinity });

    /// <summary>Fits <paramref name="counts"/> and says how it went.</summary>
    public static GaussianFitResult Fit(
        ReadOnlySpan<int> counts,
        GaussianParameters? guess = null,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default) =>
        new GaussianFit().Run(counts, guess, bounds, options, ct);

    /// <summary>The model in <c>p = (mu, sigma)</c> with amplitude <paramref name="total"/>.</summary>
    public static void Model(double mu, double sigma, double total, Span<double> output) {
        // The output's length sets the model's bin count, so it must be at least 1.
        if (output.Length == 0) throw new ArgumentException("no channels to fill", nameof(output));
        // Negated tests also reject NaN, which GaussianModel itself does not check for σ.
        if (!(sigma > 0)) throw new ArgumentOutOfRangeException(nameof(sigma), sigma, "must be > 0");
        if (!(total >= 0)) throw new ArgumentOutOfRangeException(nameof(total), total, "must be >= 0");
        var model = new GaussianModel(output.Length, total);
        Span<double> p = stackalloc double[] { mu, sigma };
        model.Evaluate(p, output);
    }

    /// <summary>
    /// A starting point from the histogram: the baseline is the mean of its lowest quarter of counts,
    /// <c>sigma</c> is the width of the peak above half its height over <c>2·√(2·ln 2)</c>, and <c>mu</c>
    /// is the baseline-subtracted centroid over that width.
    /// </summary>
    public static GaussianParameters Guess(ReadOnlySpan<int> counts) {
        if (counts.Length == 0) throw new ArgumentException("empty histogram", nameof(counts));
        int bins = counts.Length;
        // A sorted copy on the stack for up to 1024 bins, on the heap beyond; counts stays
        // untouched.
        Span<int> sorted = bins <= 1024 ? stackalloc int[bins] : new int[bins];
        counts.CopyTo(sorted);
        sorted.Sort();

        // At least one count is averaged, so a 3-bin histogram still has a baseline; with 10 bins
        // the two smallest counts are averaged.
        int q = Math.Max(1, bins / 4);
        double sum = 0;
        for (int k = 0; k < q; k++) sum += sorted[k];
        double baseline = sum / q;

        int peak = 0;
        // The strict comparison keeps the first of equal maxima.
        for (int k = 1; k < bins; k++) if (counts[k] > counts[peak]) peak = k;
        double half = baseline + 0.5 * Math.Max(0, counts[peak] - baseline);

        // Grows the peak's run outwards while neighbours stay at or above half height, giving one
        // contiguous run around the peak.
        int lo = peak, hi = peak;
        while (lo > 0 && counts[lo - 1] >= half) lo--;
        while (hi < bins - 1 && counts[hi + 1] >= half) hi++;

        // Counts 0,0,4,8,4,0,0,0 give baseline 0, peak 3, half 4, run 2..4, mass 16 and moment 56
        // from bin centres k + 0.5, so μ = 3.5 and σ = 3 / 2.355 ≈ 1.27.
        double mass = 0, moment = 0;
        for (int k = lo; k <= hi; k++) {
            double w = Math.Max(0, counts[k] - baseline);
            mass += w;
            moment += w * (k + 0.5);
        }
        // A flat histogram gives zero weight everywhere after subtracting the baseline, so μ falls
        // back to the peak bin's centre.
        double mu = mass > 0 ? moment / mass : peak + 0.5;
        double sigma = (hi - lo + 1) / (2 * Math.Sqrt(2 * Math.Log(2)));
        return new GaussianParameters(mu, sigma);
    }

    /// <summary>
    /// Returns the total count, which becomes the model's amplitude.
    /// </summary>
    private static double Check(ReadOnlySpan<int> counts, Bounds box, GaussianParameters? guess) {
        if (counts.Length == 0) throw new ArgumentException("empty histogram", nameof(counts));
        double amplitude = 0;
        foreach (int c in counts) {
            if (c < 0) throw new ArgumentException("a count is negative", nameof(counts));
            amplitude += c;
        }
        // A histogram of all zeros has nothing to normalize the model to.
        if (amplitude == 0) throw new ArgumentException("the histogram is empty; the amplitude is its total count", nameof(counts));
        if (box.Count != 2) throw new ArgumentException("the box is (mu, sigma)", nameof(box));
        if (!(box.Lower[1] >= 0)) throw new ArgumentException("sigma cannot go below zero", nameof(box));
        // At least one of μ and σ must be free.
        if (box.IsHeld(0) && box.IsHeld(1)) throw new ArgumentException("every parameter is fixed; nothing to fit", nameof(box));
        if (guess is { } g) {
            Span<double> at = stackalloc double[] { g.Mu, g.Sigma };
            if (!box.Contains(at)) throw new ArgumentException($"the guess ({g.Mu}, {g.Sigma}) is outside the box", nameof(guess));
            // A guess of σ = 0 can sit inside a box whose lower bound is 0, so it is checked on
            // its own.
            if (!(g.Sigma > 0)) throw new ArgumentException($"the guess has sigma {g.Sigma}, not > 0", nameof(guess));
        }
        return amplitude;
    }

    /// <summary>
    /// Keeps a guess inside the box while making sure σ stays above zero.
    /// </summary>
    private static GaussianParameters Clamp(GaussianParameters g, Bounds box) {
        double sigma = box.Clamp(1, g.Sigma);
        // A zero or NaN σ can't start a fit; it falls back to the guess capped by a finite upper
        // bound, then to 1.
        if (!(sigma > 0)) {
            double ceiling = box.Upper[1];
            sigma = double.IsFinite(ceiling) ? Math.Min(g.Sigma, ceiling) : g.Sigma;
            if (!(sigma > 0)) sigma = 1;
        }
        return new GaussianParameters(box.Clamp(0, g.Mu), sigma);
    }
}
