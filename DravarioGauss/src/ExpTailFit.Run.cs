using Dravario.Runtime;

namespace Dravario.Gauss;

public sealed partial class ExpTailFit
{
    /// <summary>
    /// Fits as <see cref="Fit"/> does, reusing this instance's fitter and shapes. <paramref name="guess"/> holds the
    /// lifetimes, in bins; the background and the amplitudes are solved at every step.
    /// </summary>
    /// <param name="betaBounds">
    /// Bounds on the background, or <see langword="null"/>: where they meet, the background is that fixed offset;
    /// otherwise it is a fitted amplitude held within them.
    /// </param>
    public ExpTailFitResult Run(ReadOnlySpan<int> background, ReadOnlySpan<int> decay, ReadOnlySpan<double> guess,
        Bounds bounds, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Bounds? betaBounds = null)
    {
        int k = Check(background, decay, guess, bounds);
        var (offset, boxed) = DecayComponents.CheckBeta(betaBounds);
        int before = background.Length, channels = before + decay.Length;
        // Under a fixed offset the shapes carry no background row.
        var shapes = Shapes(before, decay.Length, k, !offset);
        int inner = shapes.Shapes, m = inner + k;
        Buffers.Grow(ref _counts, channels);
        var counts = _counts.AsSpan(0, channels);
        background.CopyTo(counts);
        decay.CopyTo(counts[before..]);

        var theta = guess.ToArray();
        var amplitudes = new double[inner];
        var errors = new double[m];
        var fit = _fit.RunPoisson(shapes, counts, theta, amplitudes, errors, bounds, default, options, ct,
            offset ? DecayComponents.Offset(betaBounds!.Lower[0], channels, null) : default,
            boxed ? DecayComponents.AmplitudeBox(betaBounds!, inner) : null);
        var covariance = new double[m * m];
        _fit.GetCovariance(covariance.AsSpan().AsSpan2D(m, m));

        // The amplitudes lead, background first, then the lifetimes: (β, A_1..A_K, τ_1..τ_K).
        double[] parameters = [.. amplitudes, .. theta];
        if (offset)
            (parameters, errors, covariance) = DecayComponents.WithBeta(betaBounds!.Lower[0], parameters, errors, covariance);
        return new ExpTailFitResult(fit.Outcome, parameters, errors, covariance);
    }
}
