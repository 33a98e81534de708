using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// The driving half shared by the two front ends of the joint method: the optimiser over the
/// reduced cost, the parameter errors, the ranking of the decay times and the batch checks.
/// Running off the calling thread, and the progress reports following the work, are in
/// <see cref="BatchRun"/>.
/// </summary>
internal static class JointRun
{
    /// <summary>Run the optimiser over the reduced function, restoring θ to the accepted iterate even if stopped on a trial one.</summary>
    public static FitOutcome Minimize(JointProjection engine, double[] theta, Bounds bounds,
        LevenbergMarquardtOptions options, CancellationToken ct, Action<IterationSummary> summary)
    {
        // Stopping before any work gives a Stopped outcome with NaN costs and leaves θ as passed
        // in.
        if (ct.IsCancellationRequested) return new(Termination.Stopped, 0, 0, double.NaN, double.NaN);

        var outcome = LevenbergMarquardt.Minimize(engine, theta, bounds, options, ct, summary);
        // If cancellation came before anything was accepted, the outcome is reported as Stopped
        // whatever the optimiser said.
        if (!engine.Accepted && ct.IsCancellationRequested)
            outcome = outcome with { Termination = Termination.Stopped };

        // The optimiser may stop on a trial θ; copying from the engine gives the caller the θ that
        // matches the reported amplitudes.
        if (engine.Accepted) engine.Theta.CopyTo(theta);
        return outcome;
    }

    /// <summary>The parameter errors: outright from the reduced Fisher information, the held ones NaN. NaN everywhere when there is no curvature to build them from.</summary>
    public static void Errors(JointProjection engine, FitOutcome outcome, Bounds bounds, Span<double> errors)
    {
        int k = errors.Length;
        // Without an accepted θ Curvature would throw, and after a failure the curvature means
        // nothing.
        if (!engine.Accepted || outcome.Termination == Termination.Failure) { errors.Fill(double.NaN); return; }

        var curvature = new double[k * k];
        engine.Curvature(curvature.AsSpan().AsSpan2D(k, k));
        foreach (double v in curvature)
            if (double.IsNaN(v)) { errors.Fill(double.NaN); return; }

        var held = new bool[k];
        // Held parameters are passed so that they come out NaN and are left out of the inversion.
        for (int p = 0; p < k; ++p) held[p] = bounds.IsHeld(p);

        Covariance.ErrorsFromInformation(curvature.AsSpan().AsReadOnlySpan2D(k, k), held, errors);
    }

    /// <summary>A map in which every histogram is skipped: every amplitude zero, every error NaN.</summary>
    public static AmplitudeMapResult Skipped(int count, int shapes)
    {
        var outcomes = new FitOutcome[count];
        Array.Fill(outcomes, new FitOutcome(Termination.Skipped, 0, 0, double.NaN, double.NaN));
        var nan = new double[count * shapes];
        Array.Fill(nan, double.NaN);
        // Amplitudes are zero and errors NaN, and the map is flagged as cancelled.
        return new AmplitudeMapResult(outcomes, new double[count * shapes], nan, shapes, true);
    }

    /// <summary>The decay times ranked: the sort order over the model's <paramref name="k"/> times at <paramref name="at"/>, and the shape layout (background first when co-fitted) over it.</summary>
    public static (int[] Order, int[] Shapes) Sorted(ReadOnlySpan<double> theta, int at, int k, bool background)
    {
        var rank = new int[k];
        DecayComponents.Order(theta.Slice(at, k), rank);

        int first = background ? 1 : 0;
        var shapes = new int[first + k];
        // The shape at position j is the j-th ranked time, shifted past the background; for
        // example, with background and rank [1,0] the shapes are [0,2,1].
        for (int j = 0; j < k; ++j) shapes[first + j] = first + rank[j];
        return (rank, shapes);
    }

    public static async Task<T> Watch<T>(JointProjection engine, Func<T> run, IProgress<long>? progress)
    {
        var result = await BatchRun.Watch(run, progress, () => engine.Visits).ConfigureAwait(false);
        // A final report after completion, so progress ends at the true visit count even if the
        // last periodic tick came earlier.
        progress?.Report(engine.Visits);
        return result;
    }

    /// <summary>The batch front end's checks: the window against the shapes, then the run's settings.</summary>
    public static void CheckBatch(JointBatch batch, int shapes)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // The batch checks repeat the engine's own lazy ones, so a bad batch fails before an
        // engine is built.
        if (batch.Width < shapes)
            throw new ArgumentException($"{batch.Width} channels for {shapes} shapes", nameof(batch));
        if (batch.MinimumCount < 3)
            throw new ArgumentOutOfRangeException(nameof(batch.MinimumCount), batch.MinimumCount,
                "a histogram under 3 counts is never fitted");
        if (batch.MaxParallelism < 0)
            throw new ArgumentOutOfRangeException(nameof(batch.MaxParallelism), batch.MaxParallelism, "must be >= 0");
    }

    /// <summary>The engine over a batch: the data and window, the run's settings, the token.</summary>
    public static JointProjection Engine(JointBatch batch, ISeparableModel model, CancellationToken ct)
        => new(model, batch.Histograms, batch.Channel, ct)
        {
            MinimumCount = batch.MinimumCount,
            MaxParallelism = batch.MaxParallelism
        };
}
