using Dravario.Runtime;

namespace Dravario.Gauss;

public sealed partial class GaussianFit {

    /// <summary>
    /// Fits as <see cref="Fit"/> does, reusing this instance's fitter: the Poisson likelihood of the counts under the
    /// Gaussian carrying their total, from <paramref name="guess"/> or <see cref="Guess"/>, clamped into the box.
    /// </summary>
    public GaussianFitResult Run(
        ReadOnlySpan<int> counts,
        GaussianParameters? guess = null,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default) {
        var box = bounds ?? DefaultBounds;
        double total = Check(counts, box, guess);
        var start = Clamp(guess ?? Guess(counts), box);
        Span<double> p = stackalloc double[] { start.Mu, start.Sigma };
        Span<double> e = stackalloc double[2];
        var fit = _fit.RunPoisson(new GaussianModel(counts.Length, total), counts, p, e, box, options, ct);
        return new GaussianFitResult(fit.Outcome, new GaussianParameters(p[0], p[1]), new GaussianParameters(e[0], e[1]));
    }
}
