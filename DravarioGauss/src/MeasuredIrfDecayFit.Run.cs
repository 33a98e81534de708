using Dravario.Runtime;

namespace Dravario.Gauss;

public sealed partial class MeasuredIrfDecayFit
{
    /// <summary>
    /// Fits as <see cref="Fit"/> does, reusing this instance's fitter and shapes. The parameters are laid out as
    /// <c>(β, A_1..A_K, δ, τ_ref, τ_1..τ_K)</c>.
    /// </summary>
    /// <param name="shiftBounds">The shift's box, or <see langword="null"/> for <see cref="ShiftBounds"/> around <paramref name="shift"/>.</param>
    /// <param name="betaBounds">
    /// Bounds on the background, or <see langword="null"/>: where they meet, the background is that fixed offset;
    /// otherwise it is a fitted amplitude held within them.
    /// </param>
    public MeasuredIrfDecayFitResult Run(
        ReadOnlySpan<int> decay, MeasuredIrf irf,
        ReadOnlySpan<double> guess, Bounds bounds,
        double shift = 0, double reference = 0, Bounds? referenceBounds = null,
        LevenbergMarquardtOptions? options = null, CancellationToken cancellationToken = default,
        Bounds? shiftBounds = null, Bounds? betaBounds = null)
    {
        int k = Check(decay, irf, guess, bounds, shift, reference, referenceBounds);
        DecayComponents.CheckShiftBounds(shift, shiftBounds);
        var (offset, boxed) = DecayComponents.CheckBeta(betaBounds);
        var shapes = Shapes(irf, k, !offset);
        int n = decay.Length, q = 2 + k, inner = shapes.Shapes, m = inner + q;
        Buffers.Grow(ref _counts, n);
        Buffers.Grow(ref _lower, q);
        Buffers.Grow(ref _upper, q);
        var counts = _counts.AsSpan(0, n);
        decay.CopyTo(counts);

        // θ is (δ, τ_ref, τ_1..τ_K); a reference without bounds is held where it is given.
        var theta = new double[q];
        theta[MeasuredIrfShapes.ShiftAt] = shift;
        theta[MeasuredIrfShapes.ReferenceAt] = reference;
        guess.CopyTo(theta.AsSpan(2));
        var lower = _lower.AsSpan(0, q);
        var upper = _upper.AsSpan(0, q);
        var sb = shiftBounds ?? ShiftBounds(irf, shift);
        (lower[MeasuredIrfShapes.ShiftAt], upper[MeasuredIrfShapes.ShiftAt]) = (sb.Lower[0], sb.Upper[0]);
        (lower[MeasuredIrfShapes.ReferenceAt], upper[MeasuredIrfShapes.ReferenceAt]) = (referenceBounds?.Lower[0] ?? reference, referenceBounds?.Upper[0] ?? reference);
        bounds.Lower.CopyTo(lower[2..]);
        bounds.Upper.CopyTo(upper[2..]);

        var amplitudes = new double[inner];
        var errors = new double[m];
        var fit = _fit.RunPoisson(shapes, counts, theta, amplitudes, errors, new Bounds(lower, upper), default,
            options, cancellationToken,
            offset ? DecayComponents.Offset(betaBounds!.Lower[0], n, null) : default,
            boxed ? DecayComponents.AmplitudeBox(betaBounds!, inner) : null);
        var covariance = new double[m * m];
        _fit.GetCovariance(covariance.AsSpan().AsSpan2D(m, m));

        double[] parameters = [.. amplitudes, .. theta];
        if (offset)
            (parameters, errors, covariance) = DecayComponents.WithBeta(betaBounds!.Lower[0], parameters, errors, covariance);
        return new MeasuredIrfDecayFitResult(fit.Outcome, parameters, errors, covariance);
    }
}
