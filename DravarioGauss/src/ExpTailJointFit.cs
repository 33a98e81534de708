using System.Linq;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>The result of a joint fit of several forward waits.</summary>
public sealed class ExpTailJointFitResult
{
    private readonly double[] _lifetimes;
    private readonly double[] _errors;

    /// <param name="outcome">The optimizer's outcome.</param>
    /// <param name="lifetimes">The fitted lifetimes (lifetime order).</param>
    /// <param name="errors">The standard errors of the lifetimes (lifetime order).</param>
    /// <param name="map">The per-wait amplitudes and backgrounds.</param>
    /// <param name="skipped">The waits left out.</param>
    /// <param name="excluded">The excluded starts.</param>
    /// <param name="visits">The events visited per evaluation.</param>
    internal ExpTailJointFitResult(
        FitOutcome outcome,
        double[] lifetimes,
        double[] errors,
        AmplitudeMapResult map,
        int skipped,
        int excluded,
        long visits)
    {
        Outcome = outcome;
        _lifetimes = lifetimes;
        _errors = errors;
        Map = map;
        Skipped = skipped;
        Excluded = excluded;
        Visits = visits;
    }

    /// <summary>The optimizer's outcome.</summary>
    public FitOutcome Outcome { get; }
    /// <summary>The termination.</summary>
    public Termination Termination => Outcome.Termination;
    /// <summary>The lifetimes.</summary>
    public int Components => _lifetimes.Length;
    /// <summary>The lifetime 𝐤.</summary>
    public double Lifetime(int k) => _lifetimes[Component(k)];
    /// <summary>The standard error of the lifetime 𝐤.</summary>
    public double LifetimeError(int k) => _errors[Component(k)];
    /// <summary>The lifetimes, in lifetime order.</summary>
    public ReadOnlySpan<double> Lifetimes => _lifetimes;
    /// <summary>The standard errors, in lifetime order.</summary>
    public ReadOnlySpan<double> Errors => _errors;
    /// <summary>The per-wait amplitudes and backgrounds.</summary>
    public AmplitudeMapResult Map { get; }
    /// <summary>The waits left out.</summary>
    public int Skipped { get; }
    /// <summary>The excluded starts.</summary>
    public int Excluded { get; }
    /// <summary>The events visited per evaluation.</summary>
    public long Visits { get; }

    private int Component(int k) => DecayComponents.Component(k, Components);
}

/// <summary>Fits the lifetimes to several forward waits' counts.</summary>
public static class ExpTailJointFit
{
    /// <summary>Runs the fit.</summary>
    /// <param name="batch">The waits.</param>
    /// <param name="guess">The initial guess of the lifetimes.</param>
    /// <param name="bounds">The lifetime bounds.</param>
    /// <param name="options">The options.</param>
    /// <param name="ct">The token.</param>
    /// <param name="summary">Called after each iteration.</param>
    public static ExpTailJointFitResult Run(JointBatch batch, ReadOnlySpan<double> guess, Bounds bounds,
        LevenbergMarquardtOptions options = null!, CancellationToken ct = default, Action<IterationSummary>? summary = null)
    {
        // Copied once so the same array is given to both preparation and the fit.
        var start = guess.ToArray();
        return Execute(Prepare(batch, start, bounds, ct), batch, start, bounds, options, ct, summary);
    }

    /// <summary>Runs the fit in the background, reporting to <paramref name="progress"/>.</summary>
    /// <inheritdoc cref="Run(JointBatch, ReadOnlySpan{double}, Bounds, LevenbergMarquardtOptions, CancellationToken, Action{IterationSummary})"/>
    public static Task<ExpTailJointFitResult> RunAsync(JointBatch batch, ReadOnlySpan<double> guess, Bounds bounds,
        LevenbergMarquardtOptions options = null!, IProgress<long>? progress = null, CancellationToken ct = default, Action<IterationSummary>? summary = null)
        => RunAsync(batch, guess.ToArray(), bounds, options, progress, ct, summary);

    private static async Task<ExpTailJointFitResult> RunAsync(JointBatch batch, double[] start, Bounds bounds, LevenbergMarquardtOptions options,
        IProgress<long>? progress, CancellationToken ct, Action<IterationSummary>? summary)
    {
        // Prepared before the watch starts, so argument errors throw when the task is created.
        var engine = Prepare(batch, start, bounds, ct);
        return await JointRun.Watch(
            engine,
            () => Execute(engine, batch, start, bounds, options, ct, summary),
            progress).ConfigureAwait(false);
    }

    private static ExpTailJointFitResult Execute(JointProjection engine, JointBatch batch, double[] start, Bounds bounds,
        LevenbergMarquardtOptions options, CancellationToken ct, Action<IterationSummary>? summary)
    {
        var parameters = start.Length;
        // The count of amplitude slots per wait: one per lifetime plus one for the background when
        // enabled.
        var all = parameters + (batch.Background ? 1 : 0);

        // Minimize updates theta in place; start stays as it was passed in.
        var theta = (double[])start.Clone();
        var outcome = JointRun.Minimize(engine, theta, bounds, options, ct, summary);
        var errors = new double[parameters];
        JointRun.Errors(engine, outcome, bounds, errors);

        // Without an accepted engine the lifetimes come back in guess order and the map is empty.
        if (!engine.Accepted)
            return new(outcome, theta, errors, JointRun.Skipped(batch.Count, all), engine.Skipped, engine.Excluded, engine.Visits);

        // The lifetimes and errors are returned in lifetime order, and the map is built in τ
        // order.
        var (lifetimeOrder, shapeOrder) = JointRun.Sorted(theta, 0, parameters, batch.Background);
        return new(
            outcome,
            lifetimeOrder.Select(k => theta[k]).ToArray(),
            lifetimeOrder.Select(k => errors[k]).ToArray(),
            engine.Map(shapeOrder),
            engine.Skipped,
            engine.Excluded,
            engine.Visits);
    }

    private static JointProjection Prepare(JointBatch batch, double[] guess, Bounds bounds, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var k = DecayComponents.Check(guess, bounds);
        JointRun.CheckBatch(batch, k + (batch.Background ? 1 : 0));

        // Both grids begin at the first bin, so before is always 0 here.
        ISeparableModel shapes = batch.Bins is not null
            ? new ExpTailBinShapes(before: 0, batch.Bins, k, batch.Background)
            : new ExpTailShapes(before: 0, batch.Width, k, batch.Background);
        return JointRun.Engine(batch, shapes, ct);
    }
}
