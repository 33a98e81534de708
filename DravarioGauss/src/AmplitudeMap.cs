using System.Threading;
using System.Threading.Tasks;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// A batch of histograms fitted alike: every histogram of a source from <see cref="Channel"/> on
/// against one basis shared by all of them.
/// </summary>
public sealed class AmplitudeMapBatch
{
    private readonly double[] _basis;

    /// <summary>
    /// A batch over stored counts: <paramref name="counts"/> with <paramref name="channels"/>
    /// channels per histogram.
    /// </summary>
    public AmplitudeMapBatch(int[] counts, int channels, int channel, ReadOnlySpan2D<double> basis)
        : this(Stored(counts, channels), channel, basis)
    {
    }

    /// <summary>
    /// Counts under <see cref="MinimumCount"/> are not fitted.
    /// </summary>
    public int MinimumCount { get; init; } = 10;

    /// <summary>The most histograms in flight at once.</summary>
    public int MaxParallelism { get; init; } = Environment.ProcessorCount;

    /// <summary>
    /// A batch over any source of histograms.
    /// </summary>
    /// <param name="histograms">The histograms.</param>
    /// <param name="channel">The first channel of the fit.</param>
    /// <param name="basis">
    /// The shapes at their nominal strengths, one per row, every bin one per column. The channels from
    /// <paramref name="channel"/> on must exist for every histogram.
    /// </param>
    /// <exception cref="ArgumentException">No histograms, no shapes, fewer channels than shapes, or a shape not finite or below zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The channel falls out of the histograms.</exception>
    public AmplitudeMapBatch(IHistogramSource histograms, int channel, ReadOnlySpan2D<double> basis)
    {
        ArgumentNullException.ThrowIfNull(histograms);
        if (histograms.Count == 0) throw new ArgumentException("no histograms", nameof(histograms));
        int shapes = basis.Rows;
        int width = basis.Cols;
        if (shapes < 1) throw new ArgumentException("no shapes", nameof(basis));
        if (width < shapes) throw new ArgumentException($"{width} channels for {shapes} shapes", nameof(basis));
        if (channel < 0 || channel + width > histograms.Channels)
            throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{width} channels from there are not within {histograms.Channels}");
        // The basis is stored transposed, one bin per block of Shapes values, so a bin's strengths
        // across shapes lie together.
        _basis = new double[shapes * width];
        for (int b = 0; b < width; b++)
        {
            ReadOnlySpan<double> shape = basis.Col(b);
            // The negated test also rejects NaN, which fails every comparison.
            foreach (double v in shape)
                if (!(v >= 0) || double.IsInfinity(v)) throw new ArgumentException("a shape is not finite and >= 0", nameof(basis));
            shape.CopyTo(_basis.AsSpan(b * shapes, shapes));
        }
        Histograms = histograms;
        Channel = channel;
        Shapes = shapes;
        Width = width;
    }

    public IHistogramSource Histograms { get; }

    /// <summary>The first channel of the fit.</summary>
    public int Channel { get; }

    public int Shapes { get; }

    /// <summary>The bins of the fit, from <see cref="Channel"/>.</summary>
    public int Width { get; }

    public int Count => Histograms.Count;

    /// <summary>The basis, at its nominal strengths.</summary>
    public ReadOnlySpan2D<double> Basis => _basis.AsSpan().AsReadOnlySpan2D(Shapes, Width);

    /// <summary>One histogram's window into <paramref name="destination"/>.</summary>
    public void CopyCounts(int i, Span<int> destination) => Histograms.CopyTo(i, Channel, destination);

    /// <summary>
    /// The counts are checked only after DenseHistograms is built, so a size mismatch it rejects
    /// surfaces before any negative count does.
    /// </summary>
    private static DenseHistograms Stored(int[] counts, int channels)
    {
        var histograms = new DenseHistograms(counts, channels);
        foreach (int v in counts)
            if (v < 0) throw new ArgumentException("a count is negative", nameof(counts));
        return histograms;
    }
}

/// <summary>
/// The outcome of a whole batch.
/// </summary>
public sealed class AmplitudeMapResult
{
    private readonly FitOutcome[] _outcomes;
    private readonly double[] _amplitudes;
    private readonly double[] _errors;

    internal AmplitudeMapResult(FitOutcome[] outcomes, double[] amplitudes, double[] errors, int shapes, bool cancelled)
    {
        _outcomes = outcomes;
        _amplitudes = amplitudes;
        _errors = errors;
        Shapes = shapes;
        Cancelled = cancelled;
        // Done counts every histogram that was reached, including those ending in TooFewCounts or
        // Failure.
        Done = outcomes.Count(o => o.Termination != Termination.Skipped);
    }

    public int Count => _outcomes.Length;

    public int Shapes { get; }

    /// <summary>The histograms not skipped.</summary>
    public int Done { get; }

    /// <summary>
    /// Cancellation was requested while it ran. The histograms it did not reach are
    /// <see cref="Termination.Skipped"/>, not failures.
    /// </summary>
    public bool Cancelled { get; }

    public IReadOnlyList<FitOutcome> Outcomes => _outcomes;

    public FitOutcome Outcome(int i) => _outcomes[i];

    /// <summary>Histogram <paramref name="i"/>'s strengths, one per shape.</summary>
    public ReadOnlySpan<double> Amplitudes(int i) => _amplitudes.AsSpan(i * Shapes, Shapes);

    /// <summary>Histogram <paramref name="i"/>'s errors, one per shape; <c>NaN</c> where there are none.</summary>
    public ReadOnlySpan<double> Errors(int i) => _errors.AsSpan(i * Shapes, Shapes);

    /// <summary>A histogram's result, by its place in the batch.</summary>
    public AmplitudeView this[int i] => new(this, i);
}

/// <summary>
/// One histogram's result, by its place in the batch.
/// </summary>
public readonly struct AmplitudeView
{
    private readonly AmplitudeMapResult _result;
    private readonly int _index;

    public AmplitudeView(AmplitudeMapResult result, int i)
    {
        _result = result;
        _index = i;
    }

    public FitOutcome Outcome => _result.Outcome(_index);

    public Termination Termination => Outcome.Termination;

    public int Shapes => _result.Shapes;

    /// <summary>The strength of shape <paramref name="k"/> — in nominal units.</summary>
    public double Amplitude(int k) => _result.Amplitudes(_index)[k];

    /// <summary>The error of shape <paramref name="k"/> — <c>NaN</c> where there is none.</summary>
    public double Error(int k) => _result.Errors(_index)[k];

    public ReadOnlySpan<double> Amplitudes => _result.Amplitudes(_index);

    public ReadOnlySpan<double> Errors => _result.Errors(_index);
}

/// <summary>
/// Fitting a basis to every histogram of a batch.
/// </summary>
public static class AmplitudeMap
{
    /// <summary>
    /// Blocking.
    /// </summary>
    public static AmplitudeMapResult Run(AmplitudeMapBatch batch, CancellationToken ct = default)
    {
        // The same BatchRun is passed in so that cancellation and the skip callback share one
        // token.
        return Prepare(batch).Execute(new BatchRun(ct));
    }

    /// <summary>
    /// The same, asynchronously; <paramref name="progress"/> gets the histograms not skipped at the end.
    /// </summary>
    /// <remarks>
    /// <see cref="AmplitudeMapResult.Cancelled"/> tells whether it was cancelled.
    /// </remarks>
    public static async Task<AmplitudeMapResult> RunAsync(
        AmplitudeMapBatch batch,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        Prepared prepared = Prepare(batch);
        var run = new BatchRun(ct);
        // Progress is reported once, after the run, with the histograms that were reached; nothing
        // is reported while it runs.
        AmplitudeMapResult result = await run.ExecuteAsync(() => prepared.Execute(run), progress).ConfigureAwait(false);
        progress?.Report(result.Done);

        return result;
    }

    private static Prepared Prepare(AmplitudeMapBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // The floor of 3 keeps the fit away from histograms with almost no counts; a smaller
        // MinimumCount is refused, not clamped.
        if (batch.MinimumCount < 3)
            throw new ArgumentOutOfRangeException(nameof(batch.MinimumCount), batch.MinimumCount, "a histogram under 3 counts is never fitted");
        // Zero is let through here; what it means is left to BatchRun.Run.
        if (batch.MaxParallelism < 0)
            throw new ArgumentOutOfRangeException(nameof(batch.MaxParallelism), batch.MaxParallelism, "must be >= 0");
        return new Prepared(batch);
    }

    private sealed class Prepared
    {
        private readonly AmplitudeMapBatch _batch;

        public Prepared(AmplitudeMapBatch batch) => _batch = batch;

        public AmplitudeMapResult Execute(BatchRun run)
        {
            AmplitudeMapBatch batch = _batch;
            // Every histogram owns a fixed slice of Shapes entries in the flat arrays, so workers
            // write disjoint ranges without locks.
            int n = batch.Count;
            int k = batch.Shapes;
            var outcomes = new FitOutcome[n];
            var amplitudes = new double[n * k];
            var errors = new double[n * k];
            run.Run(
                n,
                batch.MaxParallelism,
                () => new Workspace(batch),
                (i, w) =>
                {
                    int[] counts = w.Counts;
                    // Counts holds exactly Width ints, the window from Channel, which the
                    // constructor checked lies within every histogram.
                    batch.CopyCounts(i, counts);
                    Span<double> ai = amplitudes.AsSpan(i * k, k);
                    Span<double> ei = errors.AsSpan(i * k, k);
                    // The total is summed in a double so a window of large counts cannot overflow
                    // an int.
                    double total = 0;
                    foreach (int c in counts) total += c;
                    if (total < batch.MinimumCount)
                    {
                        // Strengths of an unfitted histogram stay at the zeros of the new array;
                        // only their errors are marked NaN.
                        ei.Fill(double.NaN);
                        outcomes[i] = new FitOutcome(Termination.TooFewCounts, 0, 0, double.NaN, double.NaN);
                        return;
                    }
                    // Start overwrites the strengths with an even guess each time, so nothing
                    // carries over from the worker's previous histogram.
                    w.Solver.Start(counts, ai);
                    outcomes[i] = w.Solver.Solve(counts, ai);
                    // NoConvergence still gets errors, taken at the last strengths reached.
                    if (outcomes[i].Termination == Termination.Failure) { ei.Fill(double.NaN); return; }
                    w.Errors(ai, ei);
                },
                i =>
                {
                    // This runs for histograms the cancelled run never reached; their strengths
                    // also stay zero.
                    errors.AsSpan(i * k, k).Fill(double.NaN);
                    outcomes[i] = new FitOutcome(Termination.Skipped, 0, 0, double.NaN, double.NaN);
                });

            return new AmplitudeMapResult(outcomes, amplitudes, errors, k, run.CancelRequested);
        }
    }

    /// <summary>
    /// The solver and the workspaces of the errors, one per worker.
    /// </summary>
    private sealed class Workspace
    {
        public AmplitudeSolver Solver { get; } = new();

        public Workspace(AmplitudeMapBatch batch)
        {
            // The solver's basis is set once per worker, with no offset and the default box of
            // zero up to infinity.
            Solver.Reset(batch.Basis);
            _k = batch.Shapes;
            _information = new double[_k * _k];
            Counts = new int[batch.Width];
        }

        public int[] Counts { get; }

        public void Errors(ReadOnlySpan<double> a, Span<double> errors)
        {
            var information = _information.AsSpan().AsSpan2D(_k, _k);
            Solver.Fisher(a, information);
            Covariance.ErrorsFromInformation(information, errors: errors);
        }

        private readonly double[] _information;
        private readonly int _k;
    }
}
