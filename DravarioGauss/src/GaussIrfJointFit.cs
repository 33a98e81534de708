using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.Gauss;

/// <summary>
/// What one joint fit leaves: the shift, the lifetimes with their errors, and the
/// amplitude map at the fit's end.
/// </summary>
public sealed class GaussIrfJointFitResult
{
    private readonly double[] _lifetimes;
    private readonly double[] _errors;

    internal GaussIrfJointFitResult(FitOutcome outcome, double shift, double shiftError, double[] lifetimes, double[] errors,
        AmplitudeMapResult map, int skipped, int excluded, long visits)
    {
        Outcome = outcome;
        Shift = shift;
        ShiftError = shiftError;
        _lifetimes = lifetimes;
        _errors = errors;
        Map = map;
        Skipped = skipped;
        Excluded = excluded;
        Visits = visits;
    }

    public FitOutcome Outcome { get; }

    /// <summary>How the fit ended, through <see cref="Outcome"/>.</summary>
    public Termination Termination => Outcome.Termination;

    public int Components => _lifetimes.Length;

    /// <summary>The decay shift, in channels.</summary>
    public double Shift { get; }

    /// <summary>The shift's error.</summary>
    public double ShiftError { get; }

    public double Lifetime(int k) => _lifetimes[Component(k)];
    public double LifetimeError(int k) => _errors[Component(k)];
    public ReadOnlySpan<double> Lifetimes => _lifetimes;
    public ReadOnlySpan<double> Errors => _errors;

    /// <summary>The amplitude map at the fit's end.</summary>
    public AmplitudeMapResult? Map { get; }

    public int Skipped { get; }

    public int Excluded { get; }

    public long Visits { get; }

    private int Component(int k) => DecayComponents.Component(k, Components);
}

public static class GaussIrfJointFit
{
    /// <summary>
    /// Fits a batch of decays jointly against a fixed instrument with a free shift.
    /// </summary>
    /// <param name="batch">The scatter's decays, one histogram per measurement.</param>
    /// <param name="irf">The instrument; its parameters stay fixed, behind a free shift.</param>
    /// <param name="guess">The exponential sum's weights and lifetimes, packed as <see cref="DecayComponents"/>.</param>
    /// <param name="bounds">Box over the weights and lifetimes.</param>
    /// <param name="shift">The shift's start, in channels.</param>
    /// <param name="options">Solver options.</param>
    public static GaussIrfJointFitResult Run(JointBatch batch, GaussIrf irf, ReadOnlySpan<double> guess, Bounds bounds,
        double shift = 0, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Action<IterationSummary>? summary = null)
    {
        var start = guess.ToArray();
        var (engine, box) = Prepare(batch, irf, start, bounds, shift, ct);
        return Execute(engine, batch, start, shift, box, options, ct, summary);
    }

    public static Task<GaussIrfJointFitResult> RunAsync(JointBatch batch, GaussIrf irf, ReadOnlySpan<double> guess, Bounds bounds,
        double shift = 0, LevenbergMarquardtOptions? options = null, IProgress<long>? progress = null,
        CancellationToken ct = default, Action<IterationSummary>? summary = null)
    {
        return RunAsync(batch, irf, guess.ToArray(), bounds, shift, options, progress, ct, summary);
    }

    private static async Task<GaussIrfJointFitResult> RunAsync(JointBatch batch, GaussIrf irf, double[] start, Bounds bounds,
        double shift, LevenbergMarquardtOptions? options, IProgress<long>? progress, CancellationToken ct, Action<IterationSummary>? summary)
    {
        var (engine, box) = Prepare(batch, irf, start, bounds, shift, ct);
        return await JointRun.Watch(engine, () => Execute(engine, batch, start, shift, box, options, ct, summary), progress).ConfigureAwait(false);
    }

    private static GaussIrfJointFitResult Execute(JointProjection engine, JointBatch batch, double[] start, double shift,
        Bounds box, LevenbergMarquardtOptions? options, CancellationToken ct, Action<IterationSummary>? summary)
    {
        var terms = start.Length;
        // A batch with background carries one more amplitude group per decay than there are terms.
        var groups = terms + (batch.Background ? 1 : 0);
        // The solver's vector is the shift first, then the weights and lifetimes in the caller's
        // packing. This matches the box built in Prepare.
        var theta = new[] { shift }.Concat(start).ToArray();
        var outcome = JointRun.Minimize(engine, theta, box, options, ct, summary);
        var errors = new double[1 + terms];
        JointRun.Errors(engine, outcome, box, errors);

        // When the engine does not accept the fit, the unsorted start values are reported instead
        // of the fitted ones, together with an all-skipped map.
        if (!engine.Accepted)
        {
            return new GaussIrfJointFitResult(outcome, theta[0], errors[0], start, errors[1..], JointRun.Skipped(batch.Count, groups),
                engine.Skipped, engine.Excluded, engine.Visits);
        }

        // Lifetimes and their errors are reordered together, so each error stays paired with its
        // own lifetime.
        var (order, rows) = JointRun.Sorted(theta, 1, terms, batch.Background);
        return new GaussIrfJointFitResult(outcome,
            theta[0], errors[0],
            [.. order.Select(k => theta[1 + k])], [.. order.Select(k => errors[1 + k])],
            engine.Map(rows),
            engine.Skipped, engine.Excluded, engine.Visits);
    }

    private static (JointProjection Fit, Bounds Box) Prepare(JointBatch batch, GaussIrf irf, double[] guess,
        Bounds bounds, double shift, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(irf);
        var terms = DecayComponents.Check(guess, bounds);
        // The batch is checked against the number of amplitude groups, which includes the
        // background when it is present.
        JointRun.CheckBatch(batch, terms + (batch.Background ? 1 : 0));

        // The shift's bounds come from the instrument.
        var shifts = GaussIrfDecayFit.ShiftBounds(irf, shift);

        // The instrument's parameters are frozen; the shift and the lifetimes stay free.
        var batched = batch.Bins;
        // With bins, the shapes are built on the full channel grid and rebinned afterwards by
        // RebinnedShapes.
        var width = batched == null ? batch.Width : batched.Channels;
        var pieces = irf.Pieces;
        var has = GaussIrf.ParameterCount(pieces);
        var shapes = new GaussIrfShapes(width, pieces, terms, batch.Background);
        // The seed follows the window layout: the instrument's parameters, the shift, then the
        // exponential terms.
        var seed = new double[has + 1 + terms];
        irf.Parameters.CopyTo(seed);
        seed[has] = shift;
        guess.CopyTo(seed.AsSpan(has + 1));
        var frozen = new bool[has + 1 + terms];
        // Only the instrument's parameters are frozen. The shift and terms that follow stay free.
        Array.Fill(frozen, true, 0, has);
        ISeparableModel engine = new PartialShapes(shapes, seed, frozen);
        if (batched != null)
        {
            engine = new RebinnedShapes(engine, batched);
        }

        // The box is the shift's bounds followed by the weights' and lifetimes'.
        var box = new Bounds([shifts.Lower[0], .. bounds.Lower], [shifts.Upper[0], .. bounds.Upper]);
        return (JointRun.Engine(batch, engine, ct), box);
    }
}
