using System.Linq;
using System.Threading;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>The result of fitting an exponential decay with background.</summary>
public readonly struct ExpTailFitResult
{
    private readonly double[] _parameters;
    private readonly double[] _errors;
    private readonly double[] _covariance;

    /// <param name="outcome">The optimizer's outcome.</param>
    internal ExpTailFitResult(FitOutcome outcome, double[] parameters, double[] errors, double[] covariance)
    {
        Outcome = outcome;
        _parameters = parameters;
        _errors = errors;
        _covariance = covariance;
    }

    /// <summary>The optimizer's outcome.</summary>
    public FitOutcome Outcome { get; }
    /// <summary>The optimizer's termination.</summary>
    public Termination Termination => Outcome.Termination;
    /// <summary>The components.</summary>
    public int Components => (_parameters.Length - 1) / 2;
    /// <summary>The background per bin.</summary>
    public double Background => _parameters[0];
    /// <summary>The amplitude of component 𝐤.</summary>
    public double Amplitude(int k) => _parameters[1 + Component(k)];
    /// <summary>The lifetime of component 𝐤.</summary>
    public double Lifetime(int k) => _parameters[1 + Components + Component(k)];
    /// <summary>The standard error of the background; 0 when not covered.</summary>
    public double BackgroundError => _errors[0];
    /// <summary>The standard error of the amplitude of component 𝐤; 0 when not covered.</summary>
    public double AmplitudeError(int k) => _errors[1 + Component(k)];
    /// <summary>The standard error of the lifetime of component 𝐤; 0 when not covered.</summary>
    public double LifetimeError(int k) => _errors[1 + Components + Component(k)];
    /// <summary>The parameters (bg, A_1..A_K, τ_1..τ_K).</summary>
    public ReadOnlySpan<double> Parameters => _parameters;
    /// <summary>The standard errors; zero for the ones that are not covered.</summary>
    public ReadOnlySpan<double> Errors => _errors;
    /// <summary>The cov(i, j).</summary>
    public double Covariance(int i, int j) => _covariance[i * _parameters.Length + j];

    /// <summary>The amplitude's share of the exponential amplitudes.</summary>
    public double Fraction(int k)
    {
        // Called for its range check on k; the index it returns is not used here.
        Component(k);
        var sum = 0.0;
        for (var j = 0; j < Components; ++j)
            sum += Amplitude(j);

        // The shares are of the signed amplitudes; if they sum to zero the result is infinite or
        // NaN.
        return Amplitude(k) / sum;
    }

    /// <summary>The fraction's error from the amplitudes' block of <see cref="Covariance"/>, through its Jacobian.</summary>
    public double FractionError(int k)
    {
        Component(k);
        var total = 0.0;
        for (var j = 0; j < Components; ++j)
            total += Amplitude(j);
        // ∂(a_k / Σ)/∂a_j = (δ_jk·Σ − a_k) / Σ², the amplitudes at 1 … Components past the background.
        var variance = 0.0;
        for (var i = 0; i < Components; ++i)
        {
            var left = ((i == k ? total : 0) - Amplitude(k)) / (total * total);
            for (var j = 0; j < Components; ++j)
                variance += left * Covariance(1 + i, 1 + j) * ((j == k ? total : 0) - Amplitude(k)) / (total * total);
        }
        return Math.Sqrt(Math.Max(0, variance));
    }

    private int Component(int k) => DecayComponents.Component(k, Components);
}

/// <summary>Fits an exponential decay with background: B + Σₖ Aₖ (e^(-j/τₖ) − e^(-(j + 1)/τₖ)), with one
/// flat B and K decay terms.</summary>
public sealed partial class ExpTailFit
{
    private readonly ModelFit _fit = new();
    private ExpTailShapes _shapes = null!;
    private int[] _counts = [];

    /// <summary>Fits the decay.</summary>
    /// <param name="background">The background counts; none when empty.</param>
    /// <param name="decay">The exponential bin counts from the baseline bin on.</param>
    /// <param name="guess">The initial guess of (background, amplitudes…, lifetimes…).</param>
    /// <param name="bounds">The parameter bounds.</param>
    /// <param name="options">The options; a new instance when unset.</param>
    /// <param name="ct">The token.</param>
    public static ExpTailFitResult Fit(ReadOnlySpan<int> background, ReadOnlySpan<int> decay,
        ReadOnlySpan<double> guess, Bounds bounds, LevenbergMarquardtOptions options = null!, CancellationToken ct = default)
        => new ExpTailFit().Run(background, decay, guess, bounds, options, ct, null);

    /// <summary>Evaluates the decay at the parameters.</summary>
    /// <param name="parameters">The parameters (bg, A_1..A_K, τ_1..τ_K).</param>
    /// <param name="decay">Receives the decay's value per exponential bin, from the baseline bin on.</param>
    public static void Model(ReadOnlySpan<double> parameters, Span<double> decay)
    {
        // The length must be odd, at least 3: one background, then K amplitudes, then K lifetimes.
        var k = (parameters.Length - 1) / 2;
        if (k < 1 || parameters.Length != 1 + 2 * k)
            throw new ArgumentException("not (β, A_1..A_K, τ_1..τ_K)", nameof(parameters));

        // Starting from the background lets each component's term be added in place.
        decay.Fill(parameters[0]);
        Span<double> row = stackalloc double[1];
        for (var j = 0; j < k; ++j)
        {
            var exp = new ExpTailY(parameters[1 + k + j]);
            var amplitude = parameters[1 + j];
            for (var i = 0; i < decay.Length; ++i)
            {
                exp.Eval(row, i);
                decay[i] += amplitude * row[0];
            }
        }
    }

    /// <summary>Fills the bin bases e^(-i/τ) − e^(-(i + 1)/τ), one row per component over the channels.</summary>
    /// <param name="lifetimes">The lifetimes, in bins; distinct.</param>
    /// <param name="channels">The channels.</param>
    /// <returns>The bases as a (component, channel) buffer, newly allocated.</returns>
    public static ReadOnlySpan2D<double> Basis(ReadOnlySpan<double> lifetimes, int channels)
    {
        var components = lifetimes.Length;
        if (components < 1)
            throw new ArgumentException("no lifetimes", nameof(lifetimes));
        if (channels < 1)
            throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0");
        DecayComponents.CheckDistinct(lifetimes);

        // Column-major: component c at channel i occupies entry i·components + c.
        var result = (new double[components * channels]).AsSpan().AsSpan2D(components, channels);
        Span<double> row = stackalloc double[1];
        for (var component = 0; component < components; ++component)
        {
            var exp = new ExpTailY(lifetimes[component]);
            for (var i = 0; i < channels; ++i)
            {
                exp.Eval(row, i);
                result[component, i] = row[0];
            }
        }

        return result;
    }

    /// <summary>Fills the doubling bins' bases e^(-t_i/τ) − e^(-(t_i + w_i)/τ), one row per component over the bins.</summary>
    /// <param name="lifetimes">The lifetimes, in bins; distinct.</param>
    /// <param name="bins">The doubling bins, in increasing time.</param>
    /// <returns>The bases as a (component, bin) buffer, newly allocated.</returns>
    /// <remarks>A column's bin widths repeat, so its factor is formed once per run of equal widths.</remarks>
    public static ReadOnlySpan2D<double> Basis(ReadOnlySpan<double> lifetimes, DoublingBins bins)
    {
        var components = lifetimes.Length;
        if (components < 1)
            throw new ArgumentException("no lifetimes", nameof(lifetimes));
        ArgumentNullException.ThrowIfNull(bins);
        DecayComponents.CheckDistinct(lifetimes);

        var n = bins.Count;
        var result = (new double[components * n]).AsSpan().AsSpan2D(components, n);
        Span<double> row = stackalloc double[1];
        for (var component = 0; component < components; ++component)
        {
            // Width 0 never matches a real bin, so the first bin always builds the factor.
            var width = 0;
            ExpTailBinY exp = default;
            for (var i = 0; i < n; ++i)
            {
                // Builds the factor again only when the width changes; the assignment also records
                // the new width.
                if (bins.Width(i) != width)
                    exp = new ExpTailBinY(lifetimes[component], width = bins.Width(i));

                exp.Eval(row, bins.Edge(i));
                result[component, i] = row[0];
            }
        }

        return result;
    }

    /// <summary>
    /// Reuses the cached shapes while every dimension matches, and replaces them otherwise.
    /// </summary>
    private ExpTailShapes Shapes(int before, int tail, int k, bool background)
    {
        var current = _shapes;
        if (current is null || current.Before != before || current.Tail != tail || current.Components != k || current.Background != background)
            _shapes = new ExpTailShapes(before, tail, k, background);

        return _shapes;
    }

    private static int Check(
        ReadOnlySpan<int> background,
        ReadOnlySpan<int> decay,
        ReadOnlySpan<double> guess,
        Bounds bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        if (decay.Length == 0)
            throw new ArgumentException("no decay channels", nameof(decay));

        // At least one positive count across both spans is required; all-zero data throws.
        var any = false;
        foreach (var count in background)
        {
            if (count < 0)
                throw new ArgumentException("a count is negative", nameof(background));
            any |= count > 0;
        }
        foreach (var count in decay)
        {
            if (count < 0)
                throw new ArgumentException("a count is negative", nameof(decay));
            any |= count > 0;
        }
        if (!any)
            throw new ArgumentException("no count in either span", nameof(decay));

        var k = DecayComponents.Check(guess, bounds);
        var channels = background.Length + decay.Length;
        // Needs at least as many channels as parameters, e.g. K = 2 needs 5 channels between
        // background and decay.
        if (channels < 1 + 2 * k) throw new ArgumentException($"{channels} channels for {1 + 2 * k} parameters", nameof(decay));
        return k;
    }
}
