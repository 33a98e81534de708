using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// <para>The outcome of <see cref="GaussIrfFit.Fit(ReadOnlySpan{int}, GaussIrf, Bounds,
/// LevenbergMarquardtOptions, CancellationToken)"/>.</para>
/// </summary>
public readonly struct GaussIrfFitResult
{
    private readonly double[] _parameters;
    private readonly double[] _errors;

    internal GaussIrfFitResult(FitOutcome outcome, GaussIrf irf,
                               double[] parameters, double[] errors)
    {
        Outcome = outcome;
        Irf = irf;
        _parameters = parameters;
        _errors = errors;
    }

    /// <summary>What the descent ended on.</summary>
    public FitOutcome Outcome { get; }

    public Termination Termination => Outcome.Termination;

    /// <summary>The fitted shape.</summary>
    public GaussIrf Irf { get; }

    public int Pieces => Irf.Pieces;

    /// <summary>The flat offset the fit put under the model.</summary>
    public double Background => _parameters[0];

    /// <summary>The scale the fit put on the shape.</summary>
    public double Amplitude => _parameters[1];

    public double BackgroundError => _errors[0];

    public double AmplitudeError => _errors[1];

    /// <summary>
    /// Errors start with background and amplitude, so shape parameter k sits at 2 + k.
    /// </summary>
    public double MuError(int j) => _errors[2 + GaussIrf.MuAt(Pieces, Piece(j))];

    public double SigmaError(int j) => _errors[2 + GaussIrf.SigmaAt(Pieces, Piece(j))];

    public double TauError(int j) => _errors[2 + GaussIrf.TauAt(Pieces, Piece(j))];

    /// <summary>Zero for the first piece.</summary>
    public double WeightError(int j) => Piece(j) == 0
        ? 0
        : _errors[2 + GaussIrf.WeightAt(Pieces, j)];

    /// <summary><see cref="Background"/> and <see cref="Amplitude"/>, followed by the
    /// parameters of <see cref="Irf"/>.</summary>
    public ReadOnlySpan<double> Parameters => _parameters;

    /// <summary>The errors of <see cref="Parameters"/>, in the same order.</summary>
    public ReadOnlySpan<double> Errors => _errors;

    /// <summary>
    /// Validates a piece index; the unsigned compare rejects negatives too.
    /// </summary>
    private int Piece(int j)
    {
        if ((uint)j >= (uint)Pieces)
            throw new ArgumentOutOfRangeException(nameof(j), j, $"not one of {Pieces} pieces");
        return j;
    }
}

/// <summary>
/// <para><b>Fits a <see cref="GaussIrf"/> on a flat background to a histogram of counts.</b></para>
/// <para>The fit uses the Poisson criterion, with the background and the amplitude as its
/// linear part.</para>
/// </summary>
public sealed class GaussIrfFit
{
    /// <summary>How many candidate pulses <see cref="Guess" /> examines at most.</summary>
    private const int Bumps = 8;

    /// <summary>How many of the cheapest candidate fits <see cref="Guess" /> refits.</summary>
    private const int Freed = 3;

    private readonly ModelFit _fit = new();
    private GaussIrfShapes? _shapes;
    private int[] _counts = Array.Empty<int>();
    private double[] _theta = Array.Empty<double>();
    private double[] _full = Array.Empty<double>();

    /// <summary>
    /// Fits <paramref name="counts"/> as a <see cref="GaussIrf"/> on top of a flat offset.
    /// </summary>
    /// <param name="guess">The starting point, <see cref="Guess"/> supplies one cold.</param>
    /// <param name="bounds">
    /// The box around the parameters of the shape, or <see langword="null"/> for
    /// <see cref="DefaultBounds"/>.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="counts"/> cannot support the fit, <paramref name="guess"/> and
    /// <paramref name="bounds"/> disagree with it, or the box lets σ, τ or a weight go below zero.
    /// </exception>
    public static GaussIrfFitResult Fit(
        ReadOnlySpan<int> counts,
        GaussIrf guess,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
        => new GaussIrfFit().Run(counts, guess, bounds, options, ct);

    /// <inheritdoc cref="Fit(ReadOnlySpan{int}, GaussIrf, Bounds,
    /// LevenbergMarquardtOptions, CancellationToken)"/>
    public GaussIrfFitResult Run(
        ReadOnlySpan<int> counts,
        GaussIrf guess,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(guess);
        int pieces = guess.Pieces;
        int shape = GaussIrf.ParameterCount(pieces);
        int channels = counts.Length;
        var box = bounds ?? DefaultBounds(pieces);
        Check(counts, guess, box);
        var shapes = Shapes(channels, pieces);

        // Theta is the shape with one more parameter, held at zero by its bounds.
        int freed = shape + 1;
        // Background and amplitude are solved as the linear part, ahead of the shape in every
        // full-length buffer.
        int linear = 2;
        int full = linear + freed;
        // Counts, parameters and the full-length canvas reuse grown buffers across runs on one
        // instance, so a single instance must not run two fits at once.
        Buffers.Grow(ref _counts, channels);
        Buffers.Grow(ref _theta, freed);
        Buffers.Grow(ref _full, full);
        var copy = _counts.AsSpan(0, channels);
        counts.CopyTo(copy);
        var param = _theta.AsSpan(0, freed);
        guess.Parameters.CopyTo(param);
        param[shape] = 0;
        var lowers = box.Lower;
        var narrow = new double[1 + lowers.Length];
        var lowered = new Span<double>(narrow);
        int n = 0;
        lowers.CopyTo(lowered.Slice(n, lowers.Length));
        n += lowers.Length;
        narrow[n] = 0;
        var uppers = box.Upper;
        var wide = new double[1 + uppers.Length];
        var raised = new Span<double>(wide);
        n = 0;
        uppers.CopyTo(raised.Slice(n, uppers.Length));
        n += uppers.Length;
        wide[n] = 0;
        var free = new Bounds(lowered, raised);
        // Receives the two linear values from the fit; the shape is copied in behind them
        // afterwards so the result reads background, amplitude, shape.
        var partials = new double[linear + shape];
        var canvas = _full.AsSpan(0, full);
        var result = _fit.RunPoisson(
            shapes, copy, param, partials.AsSpan(0, linear), canvas, free, options: options,
            ct: ct);
        param.Slice(0, shape).CopyTo(partials.AsSpan(linear));
        return new GaussIrfFitResult(result.Outcome,
            new GaussIrf(param.Slice(0, shape)),
            partials,
            canvas.Slice(0, linear + shape).ToArray());
    }

    /// <summary>
    /// The default box around <see cref="GaussIrf"/>’s parameters: every position free, and
    /// every other parameter non-negative and unbounded above.
    /// </summary>
    public static Bounds DefaultBounds(int pieces)
    {
        if (pieces < 1)
            throw new ArgumentOutOfRangeException(nameof(pieces), pieces, "must be > 0");
        int shape = GaussIrf.ParameterCount(pieces);
        var lower = new double[shape];
        var upper = new double[shape];
        // Positions may take any value; every other parameter is bounded below by zero, which
        // Check requires of σ, τ and weights.
        Array.Fill(upper, double.PositiveInfinity);
        for (int j = 0; j < pieces; ++j)
            lower[GaussIrf.MuAt(pieces, j)] = double.NegativeInfinity;
        return new Bounds(lower, upper);
    }

    /// <summary>
    /// Fills <paramref name="output"/> with <paramref name="irf"/> scaled by
    /// <paramref name="amplitude"/> on a flat <paramref name="background"/>, which is the
    /// model the fit uses.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="irf"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="output"/> is empty.</exception>
    public static void Model(GaussIrf irf, double background, double amplitude,
                             Span<double> output)
    {
        ArgumentNullException.ThrowIfNull(irf);
        if (output.Length == 0)
            throw new ArgumentException("no channels to fill", nameof(output));

        int pieces = irf.Pieces;
        int channels = output.Length;
        var shapes = new GaussIrfShapes(channels, pieces, 0, false);
        // The shape has 4 * pieces - 1 values, one short of this buffer; the last slot is the
        // extra term, set to zero as in a fit.
        Span<double> parameters = stackalloc double[4 * pieces];
        irf.Parameters.CopyTo(parameters);
        parameters[4 * pieces - 1] = 0;
        // The shapes write the bare shape per channel into output, which is then scaled and
        // shifted in place.
        shapes.Evaluate(parameters, output.AsSpan2D(1, channels), default);
        for (int j = 0; j < channels; ++j)
            output[j] = background + amplitude * output[j];
    }

    /// <summary>
    /// A starting shape for a <see cref="Fit(ReadOnlySpan{int}, GaussIrf, Bounds,
    /// LevenbergMarquardtOptions, CancellationToken)"/> of <paramref name="counts"/> with
    /// <paramref name="pieces"/> pieces: a single Gaussian fit supplies the body, and every
    /// further piece is seeded at a candidate that pokes out of what that and the pieces
    /// already placed leave, then refined with the others held.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="pieces"/> is not positive.</exception>
    public static GaussIrf Guess(
        ReadOnlySpan<int> counts,
        int pieces,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
    {
        if (pieces < 1)
            throw new ArgumentOutOfRangeException(nameof(pieces), pieces, "must be > 0");

        var seed = GaussianFit.Guess(counts);
        // The start uses 0.7 of the Gaussian width, at least half a channel; the position is moved
        // back by one sigma because the exponential tail pulls the mass later.
        double sigma = Math.Max(0.5, 0.7 * seed.Sigma);

        // A single piece, started from the Gaussian estimate, supplies the body.
        var fit = new GaussIrfFit();
        var first = fit.Run(counts, new GaussIrf(
            [seed.Mu - sigma, sigma, sigma]), options: options, ct: ct);

        int channels = counts.Length;
        var model = new double[channels];
        var residual = new double[channels];
        var peaks = new List<(int Index, double Height)>();
        var candidates = new List<(double Mu, double Sigma, double Tau, double Weight)>();
        var results = new List<GaussIrfFitResult>();
        // Each pass adds one piece to the best fit so far; a pass with no acceptable refit ends
        // the guess with the shape reached.
        for (int n = 2; n <= pieces; ++n)
        {
            var lightcurve = first.Irf;
            Model(lightcurve, first.Background, first.Amplitude, model);
            for (int j = 0; j < channels; ++j)
            {
                // A three-channel mean keeps single-channel scatter out of the peak list.
                double sum = 0;
                for (int d = -1; d <= 1; ++d)
                {
                    // Clamping repeats the edge channel, so the ends are averaged over their own
                    // value twice.
                    int k = Math.Clamp(j + d, 0, channels - 1);
                    sum += counts[k] - model[k];
                }
                residual[j] = sum / 3;
            }

            // Every positive interior maximum of the residual, highest first.
            peaks.Clear();
            // Only interior channels qualify; the >= on the left and > on the right count a
            // flat-topped peak once, at its right end.
            for (int x = 1; x < channels - 1; ++x)
            {
                if (residual[x] > 0 && residual[x] >= residual[x - 1] && residual[x] > residual[x + 1])
                    peaks.Add((x, residual[x]));
            }
            peaks.Sort((a, b) => b.Height.CompareTo(a.Height));

            // Around each of the highest bumps the channels that stay above half its height
            // give the spread of an extra piece, and the counts the model misses there give
            // its weight.
            candidates.Clear();
            foreach ((int peak, double height) in peaks.Take(Bumps))
            {
                double half = 0.5 * height;
                int low = peak;
                while (low > 0 && residual[low - 1] >= half)
                    --low;
                int high = peak;
                while (high < channels - 1 && residual[high + 1] >= half)
                    ++high;
                // Half-maximum width divided by 2.3548, the Gaussian FWHM-to-σ ratio, then scaled
                // by 0.7, at least half a channel; a width of 7 channels gives about 2.08.
                double tau = Math.Max(0.5, 0.7 * (high - low + 1) / 2.3548);
                double lost = 0;
                for (int j = low; j <= high; ++j)
                    lost += Math.Max(0, counts[j] - model[j]);
                // Missed counts are turned into a weight on the scale of the fitted amplitude and
                // total weight, with a 1e-3 floor so the new piece never starts at zero weight.
                double weight = Math.Max(1e-3, lost / 0.76 * lightcurve.TotalWeight / first.Amplitude);

                // Each bump is tried once at its own width and once backed off and three
                // times as wide.
                candidates.Add((peak + 0.5 - 0.5 * tau, tau, tau, weight));
                candidates.Add((peak + 0.5 - 1.5 * tau, 3 * tau, 3 * tau, weight));
            }
            // Besides residual bumps, each existing piece is offered again three times as wide at
            // 0.3 of its weight, which covers a broad part the residual shows no clear peak for.
            for (int j = 0; j < n - 1; ++j)
                candidates.Add((lightcurve.Mu(j), 3 * lightcurve.Sigma(j), 3 * lightcurve.Tau(j), 0.3 * lightcurve.Weight(j)));

            var parameters = new double[GaussIrf.ParameterCount(n)];
            var box = DefaultBounds(n);
            // Pieces already placed are held at their fitted values, so the candidate fits move
            // only the new piece plus background and amplitude.
            for (int j = 0; j < n - 1; ++j)
            {
                parameters[GaussIrf.MuAt(n, j)] = lightcurve.Mu(j);
                parameters[GaussIrf.SigmaAt(n, j)] = lightcurve.Sigma(j);
                parameters[GaussIrf.TauAt(n, j)] = lightcurve.Tau(j);
                box = box
                    .Hold(GaussIrf.MuAt(n, j), lightcurve.Mu(j))
                    .Hold(GaussIrf.SigmaAt(n, j), lightcurve.Sigma(j))
                    .Hold(GaussIrf.TauAt(n, j), lightcurve.Tau(j));
                // Piece 0 has no weight parameter, so it is neither copied nor held.
                if (j != 0)
                {
                    parameters[GaussIrf.WeightAt(n, j)] = lightcurve.Weight(j);
                    box = box.Hold(GaussIrf.WeightAt(n, j), lightcurve.Weight(j));
                }
            }

            results.Clear();
            foreach ((double mu, double s, double t, double w) in candidates)
            {
                // The same array is reused for every candidate; only the new piece's four values
                // change, and every one is set here.
                parameters[GaussIrf.MuAt(n, n - 1)] = mu;
                parameters[GaussIrf.SigmaAt(n, n - 1)] = s;
                parameters[GaussIrf.TauAt(n, n - 1)] = t;
                parameters[GaussIrf.WeightAt(n, n - 1)] = w;

                // Fits that failed are dropped.
                var result = fit.Run(counts, new GaussIrf(parameters), box, options, ct);
                if (result.Termination != Termination.Failure)
                    results.Add(result);
            }

            // The cheapest few are refitted with every parameter free, and the cheapest
            // refit that did not fail is kept.
            results.Sort((a, b) => a.Outcome.FinalCost.CompareTo(b.Outcome.FinalCost));
            GaussIrfFitResult? accepted = null;
            foreach (var result in results.Take(Freed))
            {
                // The refit uses the default bounds, so every piece is free again.
                var examined = fit.Run(counts, result.Irf, options: options, ct: ct);
                if (examined.Termination != Termination.Failure &&
                    (accepted is not { } best || examined.Outcome.FinalCost < best.Outcome.FinalCost))
                {
                    accepted = examined;
                }
            }

            // If every refit failed, the shape with one piece fewer is returned, which can have
            // fewer pieces than asked.
            if (accepted is not { } chosen)
                return first.Irf;
            first = chosen;
        }

        return first.Irf;
    }

    private GaussIrfShapes Shapes(int channels, int pieces)
    {
        var s = _shapes;
        // The cached shapes are rebuilt only when channels or pieces change.
        if (s is null || s.Channels != channels || s.Pieces != pieces)
            s = _shapes = new GaussIrfShapes(channels, pieces, 0, true);
        return s;
    }

    private static void Check(ReadOnlySpan<int> counts, GaussIrf guess, Bounds box)
    {
        if (counts.Length == 0)
            throw new ArgumentException("no channels", nameof(counts));
        bool any = false;
        foreach (int c in counts)
        {
            if (c < 0)
                throw new ArgumentException("a count is negative", nameof(counts));
            any |= c > 0;
        }
        if (!any)
            throw new ArgumentException("no count", nameof(counts));

        int pieces = guess.Pieces;
        int shape = GaussIrf.ParameterCount(pieces);
        if (box.Count != shape)
            throw new ArgumentException(
                $"{box.Count} bounds for {shape} parameters of {pieces} pieces", nameof(box));
        if (!box.Contains(guess.Parameters))
            throw new ArgumentException("the guess is outside the box", nameof(guess));

        for (int j = 0; j < pieces; ++j)
        {
            // σ, τ and weights must stay non-negative because the box supplied by the caller can
            // set any lower bound.
            if (box.Lower[GaussIrf.SigmaAt(pieces, j)] < 0 ||
                box.Lower[GaussIrf.TauAt(pieces, j)] < 0 ||
                (j > 0 && box.Lower[GaussIrf.WeightAt(pieces, j)] < 0))
            {
                throw new ArgumentException(
                    $"piece {j}: σ, τ and the weight cannot go below zero", nameof(box));
            }
        }

        // The channels must be at least the parameter count, shape plus background and amplitude;
        // one piece needs 5.
        if (counts.Length < shape + 2)
        {
            throw new ArgumentException(
                $"{counts.Length} channels for {shape + 2} parameters", nameof(counts));
        }
    }
}
