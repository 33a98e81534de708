using Dravario.Runtime;
using Dravario.Runtime.Histogram;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>Shared pieces of the projection fits: output checking, the amplitude solve and per-bin accumulation.</summary>
internal static class ProjectionKernel
{
    /// <summary>Evaluate a model, refusing its output if it is not finite.</summary>
    public static bool Evaluate(ISeparableModel model, ReadOnlySpan<double> theta, Span<double> shapes, Span<double> derivatives)
    {
        // The flat buffers are viewed as a shape-by-bin block and a pair-by-bin block, so they
        // must hold at least Shapes·Bins and Pairs·Bins values.
        var s = model.Shapes;
        var p = model.Pairs.Length;
        var b = model.Bins;
        model.Evaluate(theta, shapes.AsSpan2D(s, b), derivatives.AsSpan2D(p, b));

        // Any NaN or infinity in a shape or derivative rejects the whole evaluation, so a caller
        // can refuse that parameter point rather than fit it.
        foreach (var v in shapes) if (!double.IsFinite(v)) return false;
        foreach (var v in derivatives) if (!double.IsFinite(v)) return false;
        return true;
    }

    /// <summary>
    /// Solve for the amplitudes, starting afresh when the current ones give no positive total, and
    /// once more when the solve fails without a single iteration.
    /// </summary>
    public static FitOutcome Solve(AmplitudeSolver solver, ReadOnlySpan<int> counts, Span<double> a)
    {
        // The model's total expected count is the amplitude-weighted sum of the shape sums; a
        // zero, negative or NaN total cannot serve as a Poisson mean.
        double ga = 0;
        for (var m = 0; m < a.Length; m++) ga += a[m] * solver.Sums[m];

        // The negated comparison also catches a NaN total, which "ga <= 0" would let through.
        if (!(ga > 0)) solver.Start(counts, a);

        var r = solver.Solve(counts, a);
        // A failure after zero iterations means the starting amplitudes were unusable; one fresh
        // start and a single retry follow, and the second result is returned whatever it is.
        if (r.Termination == Termination.Failure && r.Iterations == 0)
        {
            solver.Start(counts, a);
            r = solver.Solve(counts, a);
        }

        return r;
    }

    /// <summary>
    /// Fold one bin into the normal equations: the bin's deviance residual, its weight, and its
    /// contributions to the free-amplitude block and the cross block.
    /// </summary>
    public static (double Value, double Slope, double Weight) Bin(
        int count, double g, ReadOnlySpan<double> phi, ReadOnlySpan<double> dphi, ReadOnlySpan<(int, int)> pairs,
        ReadOnlySpan<double> a, ReadOnlySpan<int> free, bool fisher, Span<double> column, Span<double> freeColumn,
        Span2D<double> gram, Span2D<double> cross)
    {
        var (value, slope) = PoissonDeviance.Residual(count, g);
        // Under the Fisher option each bin is weighted by 1/(g·slope²); with a zero
        // slope the weight is zero, so that bin adds nothing to either block.
        var d = fisher ? (slope != 0 ? 1 / (g * slope * slope) : 0) : 1.0;

        // The column is reused from bin to bin, so it is cleared here; several pairs may add into
        // the same parameter slot.
        column.Clear();
        for (var q = 0; q < pairs.Length; q++)
        {
            var (shape, parameter) = pairs[q];
            column[parameter] += a[shape] * dphi[q];
        }
        // Derivatives are scaled by the residual's slope, matching the Jacobian of
        // the deviance residual.
        for (var k = 0; k < column.Length; k++) column[k] *= slope;

        for (var j = 0; j < free.Length; j++)
        {
            freeColumn[j] = slope * phi[free[j]];
            var dj = d * freeColumn[j];
            // Only the lower triangle (i ≤ j) of the free-amplitude block is accumulated; the
            // upper triangle is left untouched.
            for (var i = 0; i <= j; i++) gram[j, i] += dj * freeColumn[i];
        }

        for (var k = 0; k < column.Length; k++)
        {
            var dk = d * column[k];
            for (var j = 0; j < free.Length; j++) cross[k, j] += dk * freeColumn[j];
        }

        return (value, slope, d);
    }
}

/// <summary>
/// A separable model evaluated at its own channels and rebinned into a doubling-bin layout.
/// </summary>
public sealed class RebinnedShapes : ISeparableModel
{
    readonly double[] _shapes;
    readonly double[] _derivatives;

    /// <summary>Wrap a model whose channels match the layout's.</summary>
    public RebinnedShapes(ISeparableModel model, DoublingBins bins)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(bins);
        // Rebinning maps the model's channels onto the layout, so the two channel counts must be
        // equal.
        if (model.Bins != bins.Channels)
            throw new ArgumentException($"a model over {model.Bins} channels for a layout of {bins.Channels}", nameof(bins));

        Model = model;
        Layout = bins;
        // Fine-resolution scratch buffers are allocated once and reused by every evaluation, so
        // one instance should not be evaluated concurrently.
        _shapes = new double[model.Shapes * model.Bins];
        _derivatives = new double[model.Pairs.Length * model.Bins];
    }

    /// <summary>The probability model.</summary>
    public ISeparableModel Model { get; }

    /// <summary>The doubling-bin layout of the observations.</summary>
    public DoublingBins Layout { get; }

    /// <inheritdoc />
    public int Shapes => Model.Shapes;
    /// <inheritdoc />
    public int Parameters => Model.Parameters;
    /// <inheritdoc />
    public int Bins => Layout.Count;
    /// <inheritdoc />
    public ReadOnlySpan<(int Shape, int Term)> Pairs => Model.Pairs;

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives)
    {
        var s = Shapes;
        var p = Pairs.Length;
        var fine = Model.Bins;
        var coarse = Bins;
        // An empty derivative block means only shapes are wanted; the fine derivatives are then
        // neither computed nor rebinned.
        var wanted = derivatives.Rows > 0;
        if (shapes.Rows != s || shapes.Cols != coarse || wanted && (derivatives.Rows != p || derivatives.Cols != coarse))
            throw new ArgumentException("Shapes differ.");

        var hiddenShapes = _shapes.AsSpan().AsSpan2D(s, fine);
        var hiddenDerivatives = _derivatives.AsSpan().AsSpan2D(p, fine);
        Model.Evaluate(theta, hiddenShapes, wanted ? hiddenDerivatives : default);
        Layout.Rebin(hiddenShapes, shapes);
        if (wanted) Layout.Rebin(hiddenDerivatives, derivatives);
    }
}

/// <summary>
/// Acceptance ratios for a nonmonotone trust region: each step is measured against the current
/// objective and against a reference value, which moves to the worst accepted objective since
/// the last improvement once a window of steps has passed without one.
/// </summary>
internal sealed class StepEvaluator
{
    double _minimum, _current, _reference, _candidate;
    double _referenceChange, _candidateChange;
    int _consecutive, _window;

    public StepEvaluator(double initialCost, int window) => Reset(initialCost, window);

    /// <summary>
    /// Begin a fit: the initial objective is the first reference and the first running candidate.
    /// </summary>
    public void Reset(double initialCost, int window)
    {
        _minimum = _current = _reference = _candidate = initialCost;
        _referenceChange = _candidateChange = 0;
        _consecutive = 0;
        _window = window;
    }

    /// <summary>The larger of the change against the current objective and against the window's reference.</summary>
    public double StepQuality(double cost, double modelCostChange)
    {
        // Actual decrease over predicted decrease; a ratio near 1 means the quadratic model fits
        // the step.
        var measure = (_current - cost) / modelCostChange;
        // The relaxed ratio measures against the reference with the predicted decreases summed
        // since the reference was set, so a step may raise the cost yet still be accepted.
        var relaxed = (_reference - cost) / (_referenceChange + modelCostChange);
        return Math.Max(measure, relaxed);
    }

    /// <summary>Record an accepted step, folding it into the window's bookkeeping.</summary>
    public void StepAccepted(double cost, double modelCostChange)
    {
        _current = cost;
        _candidateChange += modelCostChange;
        _referenceChange += modelCostChange;
        // A new minimum restarts the window and makes this point the running candidate.
        if (_current < _minimum)
        {
            _minimum = _current;
            _consecutive = 0;
            _candidate = _current;
            _candidateChange = 0;
        }
        else
        {
            _consecutive++;
            // The candidate tracks the worst objective since the last minimum, which becomes the
            // next reference.
            if (_current > _candidate)
            {
                _candidate = _current;
                _candidateChange = 0;
            }
        }

        // The reference moves only when the count equals the window exactly; later non-improving
        // steps keep counting past it and do not move it again.
        if (_consecutive == _window)
        {
            _reference = _candidate;
            _referenceChange = _candidateChange;
        }
    }
}

/// <summary>
/// Steps from the normal equations J^T W J, damped and solved by Cholesky factorization, with
/// active parameters held fixed.
/// </summary>
internal sealed class NormalEquationsSolver : IStepSolver
{
    int _parameters;
    double[] _normal = [], _factor = [];

    /// <inheritdoc />
    public void Prepare(ReadOnlySpan2D<double> j, ReadOnlySpan<double> w, ReadOnlySpan<double> r, ParallelOptions? parallel)
    {
        int n = _parameters = j.Rows;
        if (_normal.Length < n * n) _normal = new double[n * n];
        if (_factor.Length < n * n) _factor = new double[n * n];
        MathX.NormalMatrix(j, w, _normal.AsSpan().AsSpan2D(n, n), parallel);
    }

    /// <inheritdoc />
    public void Prepare(ReadOnlySpan2D<double> curvature)
    {
        int n = _parameters = curvature.Rows;
        if (curvature.Cols != n) throw new ArgumentException("The curvature is not square.");
        if (_normal.Length < n * n) _normal = new double[n * n];
        if (_factor.Length < n * n) _factor = new double[n * n];
        var normal = _normal.AsSpan(0, n * n).AsSpan2D(n, n);
        for (var j = 0; j < n; j++) curvature.Col(j).CopyTo(normal.Col(j));
    }

    /// <inheritdoc />
    public bool Solve(ReadOnlySpan<double> d, double mu, ReadOnlySpan<double> g, ReadOnlySpan<bool> active, Span<double> step)
    {
        int n = _parameters;
        _normal.AsSpan(0, n * n).CopyTo(_factor);
        // Levenberg–Marquardt damping: mu times the scaling d is added to the diagonal only, and
        // the stored normal matrix stays undamped for Quadratic.
        for (var j = 0; j < n; j++) _factor[j * n + j] += mu * d[j];
        for (var j = 0; j < n; j++) step[j] = -g[j];
        for (var i = 0; i < active.Length; i++) if (active[i])
        {
            // An active parameter gets an identity row and column and a zero right-hand side, so
            // its step is exactly zero and the others are solved without it.
            for (var j = 0; j < n; j++) { _factor[i * n + j] = _factor[j * n + i] = 0; }
            _factor[i * n + i] = 1;
            step[i] = 0;
        }
        var factor = _factor.AsSpan(0, n * n).AsSpan2D(n, n);
        // A factorization that fails at the 1e-11 tolerance yields no step; the caller then sees
        // false.
        if (!MathX.Cholesky(factor, 1e-11)) return false;
        MathX.CholeskySolve(factor, step);
        return true;
    }

    /// <inheritdoc />
    public double Quadratic(ReadOnlySpan<double> step)
    {
        int n = _parameters;
        double h = 0;
        for (var j = 0; j < n; j++)
        {
            var normal = _normal.AsSpan(j * n, n);
            // This gives stepᵀ N step with the undamped normal matrix N, the quadratic term of the
            // predicted change.
            h += step[j] * MathX.Dot(normal, step);
        }

        return h;
    }
}

/// <summary>Model curves from a stored basis of shapes.</summary>
internal static class StoredBasis
{
    /// <summary>The model curve: a background plus the amplitude-weighted basis rows.</summary>
    public static void Curve(double background, ReadOnlySpan<double> amplitudes, ReadOnlySpan2D<double> basis, Span<double> output)
    {
        output.Fill(background);
        for (var k = 0; k < amplitudes.Length; k++)
        {
            var s = amplitudes[k];
            for (var b = 0; b < output.Length; b++) output[b] += s * basis[k, b];
        }
    }

    /// <summary>The basis rebinned into the given layout.</summary>
    public static ReadOnlySpan2D<double> Rebinned(ReadOnlySpan2D<double> unit, DoublingBins bins)
    {
        var coarse = new double[unit.Rows * bins.Count].AsSpan().AsSpan2D(unit.Rows, bins.Count);
        bins.Rebin(unit, coarse);
        return coarse;
    }
}
