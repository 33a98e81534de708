using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>
/// Fits a decay against a recorded impulse response, shifted and convolved with its lifetimes.
/// </summary>
public sealed partial class MeasuredIrfDecayFit
{
    /// <summary>How many standard deviations of the IRF a shift reaches either way.</summary>
    public const double ShiftReach = 5;

    /// <summary>The placement over a recorded IRF.</summary>
    /// <remarks>
    /// The parameters are <c>δ</c>, <c>τ_ref</c> and the lifetimes.
    /// <paramref name="bounds"/> covers the lifetimes, in the order of
    /// <paramref name="guess"/>; <paramref name="referenceBounds"/> covers the reference,
    /// fixed at <paramref name="reference"/> when none is given.
    /// </remarks>
    /// <exception cref="ArgumentException">The data, the bounds or the guess is malformed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Any argument is out of range.</exception>
    public static MeasuredIrfDecayFitResult Fit(
        ReadOnlySpan<int> decay, MeasuredIrf irf,
        ReadOnlySpan<double> guess, Bounds bounds,
        double shift = 0, double reference = 0, Bounds? referenceBounds = null,
        LevenbergMarquardtOptions? options = null, CancellationToken ct = default)
        => new MeasuredIrfDecayFit().Run(
            decay, irf, guess, bounds, shift, reference, referenceBounds, options, ct);

    /// <summary>The bounds of the shift, <see cref="ShiftReach"/> standard deviations of the IRF either way.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="irf"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="shift"/> is not finite.</exception>
    public static Bounds ShiftBounds(MeasuredIrf irf, double shift = 0)
    {
        ArgumentNullException.ThrowIfNull(irf);
        if (!double.IsFinite(shift)) { throw new ArgumentException("the shift is not finite", nameof(shift)); }

        // The IRF's width at half maximum becomes a Gaussian standard deviation by dividing by
        // 2·√(2·ln 2), about 2.355; a FWHM of 2.355 channels gives σ = 1 and a reach of 5 either
        // way.
        var reach = ShiftReach * irf.Fwhm / (2 * Math.Sqrt(2 * Math.Log(2)));
        return new Bounds([shift - reach], [shift + reach]);
    }

    /// <summary>The reference's range.</summary>
    /// <remarks><paramref name="referenceBounds"/> is <see langword="null"/> when it is held fixed.</remarks>
    /// <exception cref="ArgumentException">The reference or its band is not a time.</exception>
    internal static void CheckReference(double reference, Bounds? referenceBounds)
    {
        // Written as a negated conjunction so that NaN fails too: NaN >= 0 is false, while a plain
        // IsInfinity test would let it through.
        if (!(reference >= 0 && !double.IsInfinity(reference)))
        {
            throw new ArgumentException($"τ_ref ({reference}) is not finite and >= 0", nameof(reference));
        }

        // With no bounds the reference stays at the given value, so only that value needs
        // checking.
        if (referenceBounds is null) { return; }
        if (referenceBounds.Count != 1)
        {
            throw new ArgumentException($"{referenceBounds.Count} bounds for τ_ref", nameof(referenceBounds));
        }

        // The negated form also rejects a NaN lower bound.
        if (!(referenceBounds.Lower[0] >= 0))
        {
            throw new ArgumentException(
                $"τ_ref's lower bound ({referenceBounds.Lower[0]}) is under zero", nameof(referenceBounds));
        }

        // The starting reference has to lie inside its own band, or the fit would begin outside
        // the box it is kept in.
        if (!referenceBounds.Contains([reference]))
        {
            throw new ArgumentException(
                $"τ_ref {reference} is outside " +
                $"[{referenceBounds.Lower[0]}, {referenceBounds.Upper[0]}]", nameof(reference));
        }
    }

    /// <summary>The model one parameter vector stands for.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="irf"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// The parameters show no lifetime, or there is nothing to fill.
    /// </exception>
    public static void Model(MeasuredIrf irf, ReadOnlySpan<double> parameters, Span<double> decay)
    {
        ArgumentNullException.ThrowIfNull(irf);
        // The vector is β, K amplitudes, δ, τ_ref and K lifetimes, 3 + 2K entries; 7 entries give
        // K = 2, while an even length fails the second test.
        var components = (parameters.Length - 3) / 2;
        if (components < 1 || parameters.Length != 3 + (2 * components))
        {
            throw new ArgumentException("not (β, A_1..A_K, δ, τ_ref, τ_1..τ_K)", nameof(parameters));
        }

        if (decay.Length == 0) { throw new ArgumentException("no channels to fill", nameof(decay)); }

        // δ sits just after the amplitudes at 1 + K and τ_ref at 2 + K; the lifetimes start at 3 +
        // K.
        var basis = Basis(irf, parameters[1 + components], parameters[2 + components],
            parameters.Slice(3 + components), decay.Length);
        StoredBasis.Curve(parameters[0], parameters.Slice(1, components), basis, decay);
    }

    /// <summary>The basis of an IRF's response lifetime by lifetime, over its first <paramref name="channels"/> channels.</summary>
    /// <remarks>
    /// The model is linear in the amplitudes on it.
    /// Owned by the caller.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="irf"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// The shift or the reference is not a time, or the lifetimes are malformed.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="channels"/> is below 1.</exception>
    public static ReadOnlySpan2D<double> Basis(
        MeasuredIrf irf, double shift, double reference, ReadOnlySpan<double> lifetimes, int channels)
    {
        ArgumentNullException.ThrowIfNull(irf);
        var components = lifetimes.Length;
        if (components < 1) { throw new ArgumentException("no lifetimes", nameof(lifetimes)); }
        if (channels < 1) { throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0"); }
        if (!double.IsFinite(shift)) { throw new ArgumentException("the shift is not finite", nameof(shift)); }

        // Null bounds check only that the reference is a finite time, not a range.
        CheckReference(reference, null);
        DecayComponents.CheckDistinct(lifetimes);
        // The IRF is shifted once and the same channels are reused for every lifetime.
        var shifted = new double[channels];
        irf.Shifted(shift, shifted);
        var basis = new double[components * channels];
        var response = new double[channels];
        for (var k = 0; k < components; k++)
        {
            new MeasuredIrfDecay(shift, lifetimes[k], reference).Channels(irf, shifted, response);
            // The layout is channel-major, so entry (c, k) lies at c·K + k; with K = 2, channel
            // 3's second lifetime is at index 7.
            for (var c = 0; c < channels; c++) { basis[(c * components) + k] = response[c]; }
        }

        return basis.AsSpan().AsSpan2D(components, channels);
    }

    /// <summary>The basis rebinned onto the doubled window of <paramref name="bins"/>.</summary>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The lifetimes or the reference are malformed.</exception>
    public static ReadOnlySpan2D<double> Basis(
        MeasuredIrf irf, double shift, double reference,
        ReadOnlySpan<double> lifetimes, DoublingBins bins)
    {
        ArgumentNullException.ThrowIfNull(bins);
        // The basis is built over the doubling bins' full channel count and only then rebinned, so
        // rebinning sees the whole unbinned response.
        return StoredBasis.Rebinned(Basis(irf, shift, reference, lifetimes, bins.Channels), bins);
    }

    /// <summary>The shapes for one lifetime count, kept while it holds.</summary>
    private MeasuredIrfShapes Shapes(MeasuredIrf irf, int lifetimes, bool background)
    {
        // The cached shapes are rebuilt only when the lifetime count or the background flag
        // changes; a different IRF of the same layout is swapped in by Reset, which keeps the
        // scratch arrays.
        var shapes = _shapes;
        if (shapes is null || shapes.Lifetimes != lifetimes || shapes.Background != background)
        {
            _shapes = new MeasuredIrfShapes(irf, lifetimes, background);
        }
        else if (!ReferenceEquals(shapes.Irf, irf))
        {
            shapes.Reset(irf);
        }

        return _shapes;
    }

    /// <summary>The checks of <see cref="Fit"/>.</summary>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="decay"/> and the IRF differ in their channels;
    /// every count is zero, or the guess or a bound is malformed.
    /// </exception>
    private static int Check(
        ReadOnlySpan<int> decay, MeasuredIrf irf, ReadOnlySpan<double> guess, Bounds bounds,
        double shift, double reference, Bounds? referenceBounds)
    {
        ArgumentNullException.ThrowIfNull(irf);
        ArgumentNullException.ThrowIfNull(bounds);
        // The model is built on the IRF's channels, so the decay must match them one to one.
        if (decay.Length != irf.Channels)
        {
            throw new ArgumentException(
                $"{decay.Length} decay channels for the IRF's {irf.Channels}", nameof(decay));
        }

        var any = false;
        foreach (var value in decay)
        {
            // Counts are photon numbers and never negative; at least one must be positive, since
            // an all-zero histogram gives nothing to fit.
            if (value < 0) { throw new ArgumentException("a count is negative", nameof(decay)); }
            any |= value > 0;
        }

        if (!any) { throw new ArgumentException("no count", nameof(decay)); }
        if (!double.IsFinite(shift)) { throw new ArgumentException("the shift is not finite", nameof(shift)); }

        CheckReference(reference, referenceBounds);
        var lifetimes = DecayComponents.Check(guess, bounds);
        // At least as many channels as parameters, 3 + 2K; two lifetimes need seven channels.
        if (decay.Length < 3 + (2 * lifetimes))
        {
            throw new ArgumentException(
                $"{decay.Length} channels for {3 + (2 * lifetimes)} parameters", nameof(decay));
        }

        return lifetimes;
    }

    private readonly ModelFit _fit = new();
    private int[] _counts = [];
    private double[] _lower = [];
    private double[] _upper = [];
    private MeasuredIrfShapes? _shapes;
}
