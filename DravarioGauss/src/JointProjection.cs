using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// One engine for Simultaneous and Fast Analysis. Reading the channel window of every
/// histogram, it holds the shared shapes flat, projects every retained histogram onto them as
/// an independent non-negative linear problem, reduces the per-histogram Gauss information to
/// the parameter curvature G = Σ AᵀWA, and accepts or rejects each step on the reduced cost
/// summed over the pixels.
///
/// The shapes enter through the projection, never through θ: a step along a shape direction
/// is re-projected away, so the optimiser does not have to solve for the redundancy.
///
/// The per-histogram answers stay behind on the object — amplitudes, chi-square, counts left
/// out — and the joined per-pixel maps are read from them off the ready-made projections.
/// </summary>
public sealed class JointProjection : IReducedFunction
{
    // The size of one chunk of histograms, and with it of the parallel grain.
    private const int Chunk = 256;

    // How a histogram fared at the last acceptance.
    private const byte Live = 0, Few = 1, Out = 2;

    // The model, read once, flat, shared read-only by every worker.
    private readonly double[] _shapes; // S × L
    private readonly double[] _derivatives; // pairs × L

    // The shapes are tabulated once per θ, not once per histogram.
    private readonly double[] _shapesTheta;
    private int _shapesVersion;
    private bool _shapesFinite;

    // The parameters: accepted, and the trial being evaluated.
    private double[] _theta;
    private double[] _thetaTrial;

    // The answers at the accepted θ (reported) and at the trial (overwritten until accepted).
    private double[] _a;
    private double[] _aTrial;
    private double[] _cost;
    private double[] _costTrial;
    private FitOutcome[] _outcomes;
    private FitOutcome[] _outcomesTrial;
    private double _total;
    private double _totalTrial;
    private bool _accepted;
    private bool _tried; // the trial buffers hold a projection at an identified θ

    private readonly byte[] _state;

    // Per-chunk partials: the cost in one slot, the gradient and curvature in private rows.
    // A chunk is owned by one worker at a time, so there is no sharing and no order in which
    // the sums are taken: the chunks are added in index order at the end, and the answer is
    // the same for any degree of parallelism.
    private readonly double[] _chunkCost;
    private readonly double[] _chunkGradient;
    private readonly double[] _chunkCurvature;

    private readonly double[] _gradient;
    private readonly double[] _curvature;

    private bool _prepared;
    private bool _cancelled;

    private long _visits;
    private int _excluded;
    private int _skipped;

    /// <summary>Histograms with fewer counts are skipped.</summary>
    public int MinimumCount { get; init; } = 10;

    /// <summary>0 leaves the degree of parallelism unlimited.</summary>
    public int MaxParallelism { get; init; } = Environment.ProcessorCount;

    public JointProjection(ISeparableModel model, IHistogramSource histograms, int channel, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(histograms);
        int shapes = model.Shapes, parameters = model.Parameters, bins = model.Bins;

        if (histograms.Count == 0)
            throw new ArgumentException("no histograms", nameof(histograms));
        if (shapes < 1 || parameters < 1 || bins < shapes)
            throw new ArgumentException($"{shapes} shapes of {parameters} parameters over {bins} bins", nameof(model));
        foreach ((int s, int p) in model.Pairs)
            if ((uint)s >= (uint)shapes || (uint)p >= (uint)parameters)
                throw new ArgumentException("a pair names no shape or parameter", nameof(model));
        if (channel < 0 || channel + bins > histograms.Channels)
            throw new ArgumentOutOfRangeException(
                nameof(channel), channel, $"{bins} bins from there are not within {histograms.Channels}");

        Model = model;
        Histograms = histograms;
        Channel = channel;
        _token = ct;

        int n = histograms.Count, terms = model.Pairs.Length, chunks = (n + Chunk - 1) / Chunk;

        _shapes = new double[shapes * bins];
        _derivatives = new double[terms * bins];
        _shapesTheta = new double[parameters];

        _theta = new double[parameters];
        _thetaTrial = new double[parameters];
        _a = new double[n * shapes];
        _aTrial = new double[n * shapes];
        _cost = new double[n];
        _costTrial = new double[n];
        _outcomes = new FitOutcome[n];
        _outcomesTrial = new FitOutcome[n];
        _state = new byte[n];

        _chunkCost = new double[chunks];
        _chunkGradient = new double[chunks * parameters];
        _chunkCurvature = new double[chunks * parameters * parameters];

        _gradient = new double[parameters];
        _curvature = new double[parameters * parameters];
    }

    // — configuration

    public ISeparableModel Model { get; }
    public IHistogramSource Histograms { get; }

    /// <summary>Where the window begins in the source.</summary>
    public int Channel { get; }

    public int Count => Histograms.Count;
    public int Shapes => Model.Shapes;
    public int Parameters => Model.Parameters;

    /// <summary>Per-histogram visits, solves and projections alike.</summary>
    public long Visits => Volatile.Read(ref _visits);

    /// <summary>Counts under <see cref="MinimumCount"/>, left out and zero in the maps.</summary>
    public int Skipped => Volatile.Read(ref _skipped);

    /// <summary>Histograms whose fit failed, marked <see cref="Termination.Failure"/> and left out of the model.</summary>
    public int Excluded => Volatile.Read(ref _excluded);

    // — the accepted answer

    public bool Accepted => _accepted;

    /// <summary>The accepted parameters; reading them before any θ is accepted throws.</summary>
    public ReadOnlySpan<double> Theta => Check(_theta);

    public double Cost => Check(_total);

    public ReadOnlySpan<double> Gradient => Check(_gradient);

    /// <summary>The shape amplitudes of one histogram.</summary>
    public ReadOnlySpan<double> Amplitudes(int i) => Check(_a).AsSpan(i * Shapes, Shapes);

    public FitOutcome Outcome(int i) => Check(_outcomes)[i];

    /// <summary>The reduced curvature at the accepted θ, valid like the gradient.</summary>
    public void Curvature(Span2D<double> curvature)
    {
        int k = Parameters;
        if (curvature.Rows != k || curvature.Cols != k)
            throw new ArgumentException("Shapes differ.");

        var src = Check(_curvature).AsSpan().AsReadOnlySpan2D(k, k);
        for (int j = 0; j < k; j++)
            src.Col(j).CopyTo(curvature.Col(j));
    }

    // — IReducedFunction

    /// <summary>In-bounds trial evaluation: only the reduced cost, which leaves the accepted answer untouched.</summary>
    public double Evaluate(ReadOnlySpan<double> theta)
    {
        Prepare(theta);
        return Solve(theta) ? _totalTrial : double.NaN;
    }

    public double Evaluate(ReadOnlySpan<double> theta, Span<double> gradient, Span2D<double> curvature)
    {
        Prepare(theta);
        int k = Parameters;
        if (gradient.Length != k || curvature.Rows != k || curvature.Cols != k)
            throw new ArgumentException("Shapes differ.");

        // A repeat call at the θ just evaluated reuses the trial projection instead of solving it
        // again; any other θ is solved first.
        if (!_tried || !theta.SequenceEqual(_thetaTrial))
            if (!Solve(theta))
                return double.NaN;

        // Accept the trial buffers by renaming them.
        Swap(ref _theta, ref _thetaTrial);
        Swap(ref _a, ref _aTrial);
        Swap(ref _cost, ref _costTrial);
        Swap(ref _outcomes, ref _outcomesTrial);
        (_total, _totalTrial) = (_totalTrial, _total);
        _accepted = true;
        // The trial buffers now hold the old accepted answer, so the shortcut above must not treat
        // them as a projection at this θ.
        _tried = false;

        // The gradient and curvature are built only at an accepted θ, from the accepted
        // amplitudes; a cancelled projection leaves them NaN.
        if (!Project()) return double.NaN;
        _gradient.CopyTo(gradient);

        var src = _curvature.AsSpan().AsReadOnlySpan2D(k, k);
        for (int j = 0; j < k; j++)
            src.Col(j).CopyTo(curvature.Col(j));

        return _total;
    }

    // — outputs

    /// <summary>
    /// The amplitude and error of every shape in every histogram, in the requested order, by
    /// default the model's own.
    /// <para>
    /// Read off the ready-made per-histogram projections: the errors are √diag A⁻¹ of each
    /// histogram's Fisher information at its accepted amplitudes. A pixel whose own histogram
    /// is out keeps NaN.
    /// </para></summary>
    public AmplitudeMapResult Map(ReadOnlySpan<int> order = default)
    {
        int s = Shapes, n = Count;
        _ = Check(_a); // accepted θ required

        if (!order.IsEmpty && order.Length != s)
            throw new ArgumentException($"{order.Length} of {s} shapes", nameof(order));
        int[] permutation = order.IsEmpty ? [.. Enumerable.Range(0, s)] : [.. order];

        // Restore the shapes at the accepted θ first (a trial tail may have left other ones).
        if (!_theta.AsSpan().SequenceEqual(_shapesTheta))
            Shape(_theta);

        var outcomes = new FitOutcome[n];
        var amplitudes = new double[n * s];
        var errors = new double[n * s];

        ForEachChunk((chunk, w) =>
        {
            w.Take(this);
            int from = chunk * Chunk, to = Math.Min(n, from + Chunk);
            var information = w.Information.AsSpan(0, s * s).AsSpan2D(s, s);
            var modelErrors = w.Errors.AsSpan(0, s);

            for (int i = from; i < to; i++)
            {
                outcomes[i] = _outcomes[i];

                var map = _a.AsSpan(i * s, s);
                var ordered = amplitudes.AsSpan(i * s, s);
                var orderedErrors = errors.AsSpan(i * s, s);

                for (int j = 0; j < s; j++)
                    ordered[j] = map[permutation[j]];

                // Skipped and excluded histograms keep their copied amplitudes but get NaN errors,
                // since no information is built for them.
                if (_state[i] != Live) { orderedErrors.Fill(double.NaN); continue; }

                w.Solver.Fisher(map, information);
                // Errors are computed in the model's shape order and only then permuted, so the
                // Fisher matrix lines up with the solver's shapes.
                Covariance.ErrorsFromInformation(information, default, modelErrors);

                for (int j = 0; j < s; j++)
                    orderedErrors[j] = modelErrors[permutation[j]];
            }
        });

        return new AmplitudeMapResult(outcomes, amplitudes, errors, s, _token.IsCancellationRequested);
    }

    // — the cycle

    /// <summary>Tabulate the shapes at θ once, only when θ has not moved since.</summary>
    private bool Shape(ReadOnlySpan<double> theta)
    {
        // Version 0 means nothing is tabulated yet, so the first call always evaluates even when θ
        // matches the zero-filled cache.
        if (_shapesVersion > 0 && theta.SequenceEqual(_shapesTheta))
            return _shapesFinite;

        theta.CopyTo(_shapesTheta);
        // Each new tabulation bumps the version, so every workspace resets its solver once per θ
        // rather than once per histogram.
        _shapesVersion++;
        _shapesFinite = ProjectionKernel.Evaluate(Model, theta, _shapes, _derivatives);
        return _shapesFinite;
    }

    private bool Solve(ReadOnlySpan<double> theta)
    {
        // Cleared first so that a failed or cancelled solve never leaves the trial buffers marked
        // as valid at this θ.
        _tried = false;
        if (!Shape(theta)) return false;
        theta.CopyTo(_thetaTrial);

        _cancelled = false;
        ForEachChunk(SolveChunk);
        // A chunk that saw cancellation returns before writing its partial cost, so the sum would
        // be stale; the whole trial is discarded.
        if (Volatile.Read(ref _cancelled)) return false;

        double total = 0;
        // Summed in chunk index order, so the total is the same for any degree of parallelism.
        foreach (double c in _chunkCost) total += c;
        _totalTrial = total;
        _tried = true;
        return true;
    }

    private void SolveChunk(int chunk, Workspace w)
    {
        if (_token.IsCancellationRequested) { Volatile.Write(ref _cancelled, true); return; }

        w.Take(this);
        int s = Shapes, n = Count, bins = Model.Bins;
        int from = chunk * Chunk, to = Math.Min(n, from + Chunk);
        var counts = w.Counts.AsSpan(0, bins);

        double cost = 0;
        for (int i = from; i < to; i++)
        {
            var map = _a.AsSpan(i * s, s);
            var result = _aTrial.AsSpan(i * s, s);

            // A histogram under the minimum count is never read again; its trial slots keep the
            // zeros and NaNs written when it was skipped.
            if (_state[i] == Few) continue; // left out at the accepted θ for good

            // Excluded histograms still add their last accepted cost, so the total compares like
            // with like across trials.
            if (_state[i] == Out)
            {
                // Left out at the accepted θ, and the accepted histogram carries onto the trial.
                map.CopyTo(result);
                _costTrial[i] = _cost[i];
                _outcomesTrial[i] = _outcomes[i];
                cost += _cost[i];
                continue;
            }

            Histograms.CopyTo(i, Channel, counts);
            long total = 0;
            foreach (int c in counts) total += c;

            // The count test runs only on the first visit; after that the Few state short-cuts it.
            // For example, with MinimumCount 10 a histogram of 9 counts is skipped for good.
            if (total < MinimumCount)
            {
                _state[i] = Few;
                Interlocked.Increment(ref _skipped);
                result.Clear();
                // Both outcome arrays are written, so the record survives whichever buffer becomes
                // accepted at the next swap.
                _outcomes[i] = _outcomesTrial[i] = new FitOutcome(Termination.TooFewCounts, 0, 0, double.NaN, double.NaN);
                continue;
            }

            // The previous amplitudes are the warm start.
            map.CopyTo(result);
            var outcome = ProjectionKernel.Solve(w.Solver, counts, result);
            if (outcome.Termination == Termination.Failure)
            {
                Exclude(i, outcome);
                // The failed solve may have written partial amplitudes, so the accepted ones are
                // restored for this trial.
                map.CopyTo(result); // leave H out of this trial as well as the model
                _costTrial[i] = _cost[i]; // ... at the accepted θ, where it sat
                cost += _cost[i];
                continue;
            }

            _costTrial[i] = outcome.FinalCost;
            _outcomesTrial[i] = outcome;
            cost += outcome.FinalCost;
        }

        _chunkCost[chunk] = cost;
        // Counted even for skipped and excluded rows, so progress tracks chunks covered, not fits
        // done.
        Interlocked.Add(ref _visits, to - from);
    }

    /// <summary>Leave histogram i out of the model for good, recording why.</summary>
    private void Exclude(int i, FitOutcome outcome)
    {
        _state[i] = Out;
        Interlocked.Increment(ref _excluded);
        // Written to both buffers so that the failure stays recorded whether or not the trial is
        // accepted.
        _outcomes[i] = _outcomesTrial[i] = outcome;
    }

    /// <summary>Project the accepted histograms onto the tabulated shapes and reduce their information into the curvature.</summary>
    private bool Project()
    {
        int k = Parameters;

        _cancelled = false;
        ForEachChunk(ProjectChunk);
        if (Volatile.Read(ref _cancelled))
        {
            _gradient.AsSpan().Fill(double.NaN);
            _curvature.AsSpan().Fill(double.NaN);
            return false;
        }

        // In chunk order, and within a chunk one bin after another: repeatable to the bit
        // and never dependent on how the chunks were spread over the workers.
        _gradient.AsSpan().Clear();
        _curvature.AsSpan().Clear();
        // The chunk count sets how many partial rows there are; _chunkCost is used only for its
        // length.
        for (int c = 0; c < _chunkCost.Length; c++)
        {
            for (int j = 0; j < k; j++) _gradient[j] += _chunkGradient[c * k + j];
            for (int j = 0; j < k * k; j++) _curvature[j] += _chunkCurvature[c * k * k + j];
        }

        return true;
    }

    private void ProjectChunk(int chunk, Workspace w)
    {
        if (_token.IsCancellationRequested) { Volatile.Write(ref _cancelled, true); return; }

        int k = Parameters, s = Shapes, n = Count, bins = Model.Bins;
        var terms = Model.Pairs;
        int from = chunk * Chunk, to = Math.Min(n, from + Chunk);

        var shapes = _shapes.AsSpan().AsReadOnlySpan2D(s, bins);
        var derivatives = _derivatives.AsSpan().AsReadOnlySpan2D(terms.Length, bins);

        var counts = w.Counts.AsSpan(0, bins);
        var column = w.Column.AsSpan(0, k);
        var free = w.Free.AsSpan(0, s);
        var freeIndex = w.FreeIndex.AsSpan(0, s);
        var gradient = w.Gradient.AsSpan(0, k);
        var curvature = w.Curvature.AsSpan(0, k * k).AsSpan2D(k, k);
        var cross = w.Cross.AsSpan(0, k * s).AsSpan2D(k, s);
        var gram = w.Gram.AsSpan(0, s * s).AsSpan2D(s, s);
        var row = w.Row.AsSpan(0, s);

        // Each chunk clears and fills its own rows, and nobody else reads them until the
        // join after the loop.
        var gradientRow = _chunkGradient.AsSpan(chunk * k, k);
        var curvatureRow = _chunkCurvature.AsSpan(chunk * k * k, k * k);
        gradientRow.Clear();
        curvatureRow.Clear();

        for (int i = from; i < to; i++)
        {
            // A skipped or excluded histogram contributes nothing.
            if (_state[i] != Live) continue;

            Histograms.CopyTo(i, Channel, counts);
            var map = _a.AsSpan(i * s, s);

            // The free shapes: those with a positive amplitude.
            int nf = 0;
            for (int j = 0; j < s; j++)
                if (map[j] > 0) freeIndex[nf++] = j;

            gradient.Clear();
            curvature.Clear();
            cross.Clear();
            gram.Clear();

            bool finite = true;
            for (int m = 0; m < bins; m++)
            {
                var shape = shapes.Col(m);
                double expected = 0;
                for (int j = 0; j < s; j++) expected += map[j] * shape[j];

                var (value, _, weight) =
                    ProjectionKernel.Bin(counts[m], expected, shape, derivatives.Col(m), terms,
                        map, freeIndex[..nf], fisher: true,
                        column, free[..nf], gram, cross);
                // A NaN bin value makes this histogram's contribution unusable, so it is excluded
                // rather than letting NaN reach the shared curvature.
                if (double.IsNaN(value)) { finite = false; break; }

                for (int j = 0; j < k; j++)
                {
                    gradient[j] += value * column[j];

                    double wj = weight * column[j];
                    // Only the lower triangle is accumulated; it is mirrored into the chunk row
                    // below.
                    for (int l = 0; l <= j; l++)
                        curvature[j, l] += wj * column[l];
                }
            }

            // Exclusion here takes effect from the next trial on; the histogram simply adds
            // nothing to this curvature.
            if (!finite) { Exclude(i, _outcomes[i] with { Termination = Termination.Failure }); continue; }

            // Project the amplitude subspace out of the curvature: the cross-shape curvature
            // reaches A⁻¹ too, not only the diagonal error.
            if (nf > 0)
            {
                // The restricted Gram by Cholesky, in the same worker's buffer.
                var factor = gram[..nf, ..nf];
                // A Gram that is not positive definite means the free shapes are degenerate for
                // this histogram, so it is left out instead of producing a wrong Schur complement.
                if (!MathX.Cholesky(factor))
                {
                    Exclude(i, _outcomes[i] with { Termination = Termination.Failure });
                    continue;
                }

                for (int j = 0; j < k; j++)
                {
                    for (int f = 0; f < nf; f++) row[f] = cross[j, f];
                    MathX.CholeskySolve(factor, row[..nf]);

                    for (int l = 0; l <= j; l++)
                    {
                        double q = 0;
                        for (int f = 0; f < nf; f++) q += row[f] * cross[l, f];
                        // This subtracts Cᵀ G⁻¹ C, the Schur complement, which removes the
                        // directions the amplitudes can absorb from the parameter curvature.
                        curvature[j, l] -= q;
                    }
                }
            }

            for (int j = 0; j < k; j++)
            {
                gradientRow[j] += gradient[j];
                for (int l = 0; l <= j; l++)
                {
                    curvatureRow[j * k + l] += curvature[j, l];
                    // The diagonal is added once and each off-diagonal term twice, once per mirror
                    // slot, giving a full symmetric matrix.
                    if (l < j) curvatureRow[l * k + j] += curvature[j, l];
                }
            }
        }

        Interlocked.Add(ref _visits, to - from);
    }

    // — plumbing

    private void Prepare(ReadOnlySpan<double> theta)
    {
        if (theta.Length != Parameters)
            throw new ArgumentException("θ differs from the parameters.");
        if (_prepared) return;

        // Settings are checked on first evaluation, not in the constructor, because they are init
        // properties set after construction.
        if (MinimumCount < 3)
            throw new ArgumentOutOfRangeException(nameof(MinimumCount), MinimumCount,
                "a histogram under 3 counts is never fitted");
        if (MaxParallelism < 0)
            throw new ArgumentOutOfRangeException(nameof(MaxParallelism), MaxParallelism, "must be >= 0");

        _prepared = true;
    }

    private void ForEachChunk(Action<int, Workspace> body)
    {
        int chunks = _chunkCost.Length;

        // A single degree of parallelism runs inline on the caller with one workspace, which
        // avoids Parallel.For overhead.
        if (MaxParallelism == 1)
        {
            var single = Rent();
            for (int c = 0; c < chunks; c++) body(c, single);
            _pool.Add(single);
            return;
        }

        // Zero maps to −1, which ParallelOptions reads as no limit.
        var options = new ParallelOptions { MaxDegreeOfParallelism = MaxParallelism > 0 ? MaxParallelism : -1 };
        // Each Parallel.For worker rents one workspace for its whole share and returns it to the
        // pool at the end, so the buffers are reused across calls.
        Parallel.For(0, chunks, options, Rent,
            (c, _, w) => { body(c, w); return w; }, _pool.Add);
    }

    private readonly ConcurrentBag<Workspace> _pool = [];
    private readonly CancellationToken _token;

    private Workspace Rent() => _pool.TryTake(out var w) ? w : new Workspace(this);

    private T Check<T>(T value)
        => _accepted ? value : throw new InvalidOperationException("No θ accepted yet.");

    private static void Swap<T>(ref T a, ref T b) => (a, b) = (b, a);

    /// <summary>One worker's reusable workspace. Owned exclusively while used.</summary>
    private sealed class Workspace
    {
        /// <summary>−1: tabulated nowhere yet.</summary>
        private int _version = -1;

        public AmplitudeSolver Solver { get; } = new();

        public Workspace(JointProjection owner)
        {
            int k = owner.Parameters, s = owner.Shapes, bins = owner.Model.Bins;
            Counts = new int[bins];
            Column = new double[k];
            Gradient = new double[k];
            Curvature = new double[k * k];
            Cross = new double[k * s];
            Gram = new double[s * s];
            Row = new double[s];
            Free = new double[s];
            FreeIndex = new int[s];
            Information = new double[s * s];
            Errors = new double[s];
        }

        public int[] Counts { get; }
        public double[] Column { get; }
        public double[] Gradient { get; }
        public double[] Curvature { get; }
        public double[] Cross { get; }
        public double[] Gram { get; }
        public double[] Row { get; }
        public double[] Free { get; }
        public int[] FreeIndex { get; }
        public double[] Information { get; }
        public double[] Errors { get; }

        /// <summary>Reset this worker's solver to the owner's tabulated shapes, only when they have changed since.</summary>
        public void Take(JointProjection owner)
        {
            // A workspace pulled from the pool may have been reset to earlier shapes; the version
            // check refreshes it exactly when needed.
            if (_version == owner._shapesVersion) return;
            int s = owner.Shapes, bins = owner.Model.Bins;
            Solver.Reset(owner._shapes.AsSpan().AsReadOnlySpan2D(s, bins));
            _version = owner._shapesVersion;
        }
    }
}
