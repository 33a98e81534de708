using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>The outcome of <see cref="MeasuredIrfJointFit.Run"/>.</summary>
public sealed class MeasuredIrfJointFitResult
{
    internal MeasuredIrfJointFitResult(
        FitOutcome outcome, double shift, double shiftError, double reference, double referenceError,
        double[] lifetimes, double[] errors, AmplitudeMapResult? map, int skipped, int excluded, long visits)
    {
        Outcome = outcome;
        Shift = shift;
        ShiftError = shiftError;
        ReferenceLifetime = reference;
        ReferenceLifetimeError = referenceError;
        _lifetimes = lifetimes;
        _errors = errors;
        Map = map;
        Skipped = skipped;
        Excluded = excluded;
        Visits = visits;
    }

    /// <summary>The step's outcome.</summary>
    public FitOutcome Outcome { get; }

    /// <summary>Why the step ended.</summary>
    public Termination Termination => Outcome.Termination;

    /// <summary>How many lifetimes were fitted.</summary>
    public int Components => _lifetimes.Length;

    /// <summary>The shift, shared by the measurements.</summary>
    public double Shift { get; }

    /// <summary>The shift's statistical error.</summary>
    public double ShiftError { get; }

    /// <summary>The reference lifetime, shared by the measurements.</summary>
    public double ReferenceLifetime { get; }

    /// <summary>The reference lifetime's statistical error.</summary>
    public double ReferenceLifetimeError { get; }

    /// <summary>The <paramref name="k"/>-th lifetime, against the shared measurements.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="k"/> is out of range.</exception>
    public double Lifetime(int k) => _lifetimes[Component(k)];

    /// <summary>The <paramref name="k"/>-th lifetime's statistical error.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="k"/> is out of range.</exception>
    public double LifetimeError(int k) => _errors[Component(k)];

    /// <summary>All the lifetimes.</summary>
    public ReadOnlySpan<double> Lifetimes => _lifetimes;

    /// <summary>All their errors.</summary>
    public ReadOnlySpan<double> Errors => _errors;

    /// <summary>The amplitude of every lifetime in every measurement.</summary>
    public AmplitudeMapResult? Map { get; }

    /// <summary>The checked index of the <paramref name="k"/>-th lifetime.</summary>
    int Component(int k)
    {
        return DecayComponents.Component(k, Components);
    }

    /// <summary>How many measurements the fit left out.</summary>
    public int Skipped { get; }

    /// <summary>How many kept channels it ruled out.</summary>
    public int Excluded { get; }

    /// <summary>How many curve evaluations the fit took.</summary>
    public long Visits { get; }

    private readonly double[] _lifetimes;
    private readonly double[] _errors;
}

/// <summary>Several decays of one IRF, fit together.</summary>
/// <remarks>
/// The guess and the bounds are as <see cref="MeasuredIrfDecayFit.Fit"/> has them,
/// with the shift, the reference and the lifetimes shared by every measurement.
/// </remarks>
public static class MeasuredIrfJointFit
{
    /// <summary>The placement over the measurements, all the windows at once.</summary>
    /// <exception cref="ArgumentException">The batch, the guess or the bounds is malformed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Any argument is out of range.</exception>
    public static MeasuredIrfJointFitResult Run(
        JointBatch batch, MeasuredIrf irf,
        ReadOnlySpan<double> guess, Bounds bounds,
        double shift = 0, double reference = 0, Bounds? referenceBounds = null,
        LevenbergMarquardtOptions? options = null, CancellationToken ct = default,
        Action<IterationSummary>? summary = null)
    {
        // The guess is copied so the result can hand back the starting lifetimes unchanged when
        // the engine does not accept the fit.
        var start = guess.ToArray();
        var (engine, box) = Prepare(batch, irf, start, bounds, shift, reference, referenceBounds, ct);
        return Execute(engine, batch, start, shift, reference, box, options, ct, summary);
    }

    /// <summary>Same as <see cref="Run"/>;
    /// the progress is this step's curve evaluations, from zero.</summary>
    /// <exception cref="ArgumentException">The batch, the guess or the bounds is malformed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Any argument is out of range.</exception>
    public static Task<MeasuredIrfJointFitResult> RunAsync(
        JointBatch batch, MeasuredIrf irf,
        ReadOnlySpan<double> guess, Bounds bounds,
        double shift = 0, double reference = 0, Bounds? referenceBounds = null,
        LevenbergMarquardtOptions? options = null, IProgress<long>? progress = null,
        CancellationToken ct = default, Action<IterationSummary>? summary = null)
        => RunAsync(batch, irf, guess.ToArray(), bounds, shift, reference, referenceBounds, options,
            progress, ct, summary);

    private static async Task<MeasuredIrfJointFitResult> RunAsync(
        JointBatch batch, MeasuredIrf irf,
        double[] start, Bounds bounds, double shift, double reference, Bounds? referenceBounds,
        LevenbergMarquardtOptions? options, IProgress<long>? progress,
        CancellationToken ct, Action<IterationSummary>? summary)
    {
        var (engine, box) = Prepare(batch, irf, start, bounds, shift, reference, referenceBounds, ct);
        return await JointRun.Watch(
            engine, () => Execute(engine, batch, start, shift, reference, box, options, ct, summary), progress)
            .ConfigureAwait(false);
    }

    /// <summary>Fits the engine, packs the result.</summary>
    private static MeasuredIrfJointFitResult Execute(
        JointProjection engine, JointBatch batch, double[] start,
        double shift, double reference, Bounds box,
        LevenbergMarquardtOptions? options, CancellationToken ct,
        Action<IterationSummary>? summary)
    {
        var lifetimes = start.Length;
        // Amplitude groups per measurement: one per lifetime, plus one for the background when the
        // batch carries it.
        var groups = lifetimes + (batch.Background == true ? 1 : 0);
        // The shift and the reference first, then the lifetimes.
        double[] theta = [shift, reference, .. start];
        FitOutcome outcome;
        // Minimize works in place on theta, so theta holds the fitted values after it returns.
        outcome = JointRun.Minimize(engine, theta, box, options, ct, summary);
        var errors = new double[2 + lifetimes];
        JointRun.Errors(engine, outcome, box, errors);
        // When the engine does not accept the fit, the starting lifetimes are reported unsorted
        // and the map marks every group skipped.
        if (!engine.Accepted)
        {
            return new MeasuredIrfJointFitResult(
                outcome, theta[0], errors[0], theta[1], errors[1], start, errors[2..],
                JointRun.Skipped(batch.Count, groups), engine.Skipped, engine.Excluded, engine.Visits);
        }

        // The lifetimes are reported in sorted order, with their errors and amplitude columns
        // permuted to match; entries 0 and 1 stay the shift and the reference.
        var (rank, order) = JointRun.Sorted(theta, 2, lifetimes, batch.Background);
        return new MeasuredIrfJointFitResult(
            outcome, theta[0], errors[0], theta[1], errors[1],
            [.. rank.Select(k => theta[2 + k])],
            [.. rank.Select(k => errors[2 + k])],
            engine.Map(order), engine.Skipped, engine.Excluded, engine.Visits);
    }

    /// <summary>Checks everything and stands the engine up with the bounds of the shift, the reference and the lifetimes.</summary>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">Any argument is malformed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Any argument is out of range.</exception>
    private static (JointProjection Engine, Bounds Box) Prepare(
        JointBatch batch, MeasuredIrf irf, double[] guess, Bounds bounds,
        double shift, double reference, Bounds? referenceBounds, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(irf);
        var lifetimes = DecayComponents.Check(guess, bounds);
        // The batch is checked against the group count, so it has to agree with the background
        // flag.
        JointRun.CheckBatch(batch, lifetimes + (batch.Background == true ? 1 : 0));
        // With doubling bins the model runs over the bins' unbinned channel count, not over the
        // batch's stored width.
        var width = batch.Bins?.Channels ?? batch.Width;
        if (width != irf.Channels)
        {
            throw new ArgumentException($"a window of {width} channels for the IRF's {irf.Channels}", nameof(batch));
        }

        MeasuredIrfDecayFit.CheckReference(reference, referenceBounds);
        var shifted = MeasuredIrfDecayFit.ShiftBounds(irf, shift);
        ISeparableModel shapes = new MeasuredIrfShapes(irf, lifetimes, batch.Background);
        var bins = batch.Bins;
        // Rebinning wraps the full-width shapes, so the IRF is still evaluated on its own
        // channels.
        if (bins is not null) { shapes = new RebinnedShapes(shapes, bins); }

        // A fixed reference is given equal lower and upper bounds, so the box pins it in place
        // while keeping its slot in θ.
        var parameters = new Bounds(
            [shifted.Lower[0], referenceBounds?.Lower[0] ?? reference, .. bounds.Lower],
            [shifted.Upper[0], referenceBounds?.Upper[0] ?? reference, .. bounds.Upper]);
        return (JointRun.Engine(batch, shapes, ct), parameters);
    }
}
