using Dravario.Runtime;
using Dravario.Runtime.Numerics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Dravario.Gauss;

/// <summary>
/// The variable-projection objective: the residuals once the separable amplitudes are solved out at each θ, with
/// the optimal amplitudes kept for reconstruction and the Gauss-Newton curvature of the full objective available.
/// </summary>
/// <remarks>
/// One parameter vector is solved at a time and cached, so the objective and the information share a single solve
/// per θ. Amplitudes are non-negative and optionally boxed; those at a bound are the active set, and their
/// sensitivities do not enter the reduced Jacobian.
/// </remarks>
public sealed class VariableProjection : IWeightedResidualFunction
{
    Bounds? _box;
    bool _cached, _solved, _offsetting;

    int[] _counts = [], _free = [];
    double[] _shapes = [], _derivatives = [], _g = [], _a = [], _theta = [];
    double[] _ja = [], _gram = [], _cross = [], _row = [], _full = [], _offset = [];

    /// <summary>The solver of the amplitudes at each θ.</summary>
    public AmplitudeSolver Solver { get; } = new AmplitudeSolver();

    /// <summary>Bind a model, its counts, and optionally an offset and bounds on the amplitudes.</summary>
    public VariableProjection(ISeparableModel model, ReadOnlySpan<int> counts, ReadOnlySpan<double> offset = default, Bounds? box = null)
    {
        Reset(model, counts, offset, box);
    }

    /// <summary>Rebind a model and its counts, growing the work buffers on demand.</summary>
    [MemberNotNull(nameof(Model))]
    public void Reset(ISeparableModel model, ReadOnlySpan<int> counts, ReadOnlySpan<double> offset = default, Bounds? box = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        var shapes = model.Shapes;
        var parameters = model.Parameters;
        var bins = model.Bins;
        var terms = model.Pairs.Length;

        if (counts.Length != bins)
            throw new ArgumentException("Counts differ from the model's bins.");
        if (box is not null && box.Count != shapes)
            throw new ArgumentException("The box differs from the model's shapes.");

        _box = box;

        if (!offset.IsEmpty && offset.Length != bins)
            throw new ArgumentException("The offset differs from the model's bins.");
        // The negated comparison also rejects NaN, which would pass a plain exposure < 0 check.
        foreach (var exposure in offset)
            if (!(exposure >= 0.0) || double.IsInfinity(exposure))
                throw new ArgumentException("An offset is not finite and >= 0.");

        foreach (var count in counts)
            if (count < 0)
                throw new ArgumentException("A count is negative.");

        // The unsigned casts catch negative indices and indices that are too large in one
        // comparison each.
        foreach (var (shape, term) in model.Pairs)
            if ((uint)shape >= (uint)shapes || (uint)term >= (uint)parameters)
                throw new ArgumentException("A pair names no shape or parameter.");

        // Buffers only grow, never shrink, so rebinding a smaller model allocates nothing. Every
        // later use slices to the current sizes.
        if (_counts.Length < bins)
        {
            _counts = new int[bins];
            _g = new double[bins];
            _offset = new double[bins];
        }
        // The flag matters because _offset may hold a longer model's old data, and only the flag
        // decides whether Offset exposes it.
        _offsetting = !offset.IsEmpty;
        if (_offsetting)
            offset.CopyTo(_offset);
        if (_shapes.Length < shapes * bins)
        {
            _shapes = new double[shapes * bins];
            _ja = new double[shapes * bins];
        }
        if (_derivatives.Length < terms * bins)
            _derivatives = new double[terms * bins];
        if (_a.Length < shapes)
        {
            _a = new double[shapes];
            _free = new int[shapes];
            _row = new double[shapes];
            _gram = new double[shapes * shapes];
        }
        if (_theta.Length < parameters)
            _theta = new double[parameters];
        if (_cross.Length < parameters * shapes)
            _cross = new double[parameters * shapes];
        if (_full.Length < shapes + parameters)
            _full = new double[shapes + parameters];

        Model = model;
        counts.CopyTo(_counts);
        // Amplitudes are cleared and the cache dropped, so nothing from a previous model is read
        // as a result for this one.
        _a.AsSpan(0, shapes).Clear();

        _cached = false;
        Solves = 0;
    }

    /// <summary>The bound model.</summary>
    public ISeparableModel Model { get; private set; }

    /// <inheritdoc />
    public int Parameters => Model.Parameters;

    /// <inheritdoc />
    public int Residuals => Model.Bins;

    /// <summary>The optimal amplitudes of the last θ. Valid once it has been solved.</summary>
    public ReadOnlySpan<double> Amplitudes => _a.AsSpan(0, Model.Shapes);

    /// <summary>Whether the last solve converged.</summary>
    public bool Solved => _cached && _solved;

    /// <summary>
    /// The fitted expected counts of the last θ, the offset included. Valid once it has been solved.
    /// </summary>
    /// <remarks>Across a fit this is the last θ visited, the optimum unless the fit stopped part-way.</remarks>
    public ReadOnlySpan<double> Expected => _g.AsSpan(0, Residuals);

    /// <summary>The offset the fit was given, if any.</summary>
    public ReadOnlySpan<double> Offset => _offsetting ? _offset.AsSpan(0, Residuals) : [];

    /// <summary>The number of distinct θ the model has been solved at.</summary>
    public int Solves { get; private set; }

    /// <summary>
    /// Compute the Gauss-Newton curvature of the full objective at the last θ, over the amplitudes then the
    /// parameters. Bins with a negligible expected count are skipped.
    /// </summary>
    /// <remarks>
    /// The information is cleared first, each bin's contribution added, and the result mirrored once at the end.
    /// </remarks>
    public void Fisher(Span2D<double> information)
    {
        var shapes = Model.Shapes;
        var parameters = Parameters;
        var bins = Residuals;
        var total = shapes + parameters;

        // The information needs the amplitudes and expected counts of a converged solve at the
        // last θ.
        if (!Solved)
            throw new InvalidOperationException("The last θ has no amplitudes.");
        if (information.Rows != total || information.Cols != total)
            throw new ArgumentException("Shapes differ.");

        var pairs = Model.Pairs;

        var s = _shapes.AsSpan(0, shapes * bins).AsSpan2D(shapes, bins);
        var d = _derivatives.AsSpan(0, pairs.Length * bins).AsSpan2D(pairs.Length, bins);
        var a = _a.AsSpan(0, shapes);
        var full = _full.AsSpan(0, total);
        // FisherKernel.Bin only accumulates, so the matrix must start at zero. Mirroring once at
        // the end lets each bin fill a single triangle.
        information.Clear();

        for (var k = 0; k < bins; k++)
        {
            var g = _g[k];
            // Bins with an expected count below 1e-16 are skipped, because the Poisson information
            // divides by g and would blow up. A bin with g = 0 therefore adds nothing.
            if (g < 1e-16) continue;

            // The gradient of g in bin k over the amplitudes and parameters: ∂g/∂λ is the shape
            // value, and ∂g/∂θ sums λ·∂S/∂θ over the pairs that name each parameter. Two pairs on
            // the same parameter add up.
            s.Col(k).CopyTo(full);
            full.Slice(shapes).Clear();
            for (var t = 0; t < pairs.Length; t++)
            {
                (var shape, var term) = pairs[t];
                full[shapes + term] += a[shape] * d[t, k];
            }

            FisherKernel.Bin(full, g, information);
        }
        FisherKernel.Mirror(information);
    }

    /// <inheritdoc />
    /// <remarks>Any failure fills r with NaN.</remarks>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r)
    {
        if (r.Length != Residuals)
            throw new ArgumentException("Shapes differ.");

        // Any failed solve returns residuals that are all NaN, which the optimizer can detect.
        if (!Solve(x))
        {
            r.Fill(double.NaN);
            return;
        }

        for (var k = 0; k < r.Length; k++)
            r[k] = PoissonDeviance.Residual(_counts[k], _g[k]).Residual;
    }

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j)
        => Evaluate(x, r, j, default);

    /// <inheritdoc />
    /// <remarks>As <see cref="Evaluate(ReadOnlySpan{double}, Span{double})"/>, filling r with NaN on any failure.</remarks>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j, Span<double> w)
    {
        var parameters = Parameters;
        var bins = Residuals;
        var shapes = Model.Shapes;

        if (r.Length != bins || j.Rows != parameters || j.Cols != bins || (!w.IsEmpty && w.Length != bins))
            throw new ArgumentException("Shapes differ.");

        // The Jacobian and weights are cleared before the solve, so a failed solve leaves them
        // zero while r is NaN.
        j.Clear();
        w.Clear();

        if (!Solve(x))
        {
            r.Fill(double.NaN);
            return;
        }

        var pairs = Model.Pairs;

        var a = _a.AsSpan(0, shapes);
        var s = _shapes.AsSpan(0, shapes * bins).AsSpan2D(shapes, bins);
        var d = _derivatives.AsSpan(0, pairs.Length * bins).AsSpan2D(pairs.Length, bins);

        var free = 0;
        // An amplitude is free only when it lies strictly inside its bounds, zero and +∞ when
        // there is no box. Amplitudes at a bound form the active set and are left out of the
        // profiled correction, because moving θ slightly does not move them off the bound.
        for (var shape = 0; shape < shapes; shape++)
            if (a[shape] > (_box?.Lower[shape] ?? 0.0) && a[shape] < (_box?.Upper[shape] ?? double.PositiveInfinity))
                _free[free++] = shape;

        var ja = _ja.AsSpan(0, free * bins).AsSpan2D(free, bins);
        var gram = _gram.AsSpan(0, free * free).AsSpan2D(free, free);
        var cross = _cross.AsSpan(0, parameters * free).AsSpan2D(parameters, free);
        gram.Clear();
        cross.Clear();
        var frees = _free.AsSpan(0, free);

        for (var k = 0; k < bins; k++)
        {
            // One pass per bin: the residual, its weight and its Jacobian column, accumulating the free
            // amplitudes' sensitivities, Gram matrix and cross terms.
            var bin = ProjectionKernel.Bin(_counts[k], _g[k], s.Col(k), d.Col(k), pairs, a, frees, !w.IsEmpty, j.Col(k), ja.Col(k), gram, cross);
            r[k] = bin.Value;
            if (!w.IsEmpty) w[k] = bin.Weight;
        }

        // With every amplitude at a bound, nothing is profiled and the Jacobian from the per-bin
        // pass is already final.
        if (free == 0) return;

        // A Gram matrix of the free amplitudes that is singular or near-singular below the 1e-11
        // tolerance means they cannot be separated. The residuals are then poisoned with NaN
        // rather than returning a Jacobian built on a bad solve.
        if (!MathX.Cholesky(gram, 1e-11))
        {
            r.Fill(double.NaN);
            return;
        }

        // The profiled contribution: solve the Gram matrix against each parameter row of the cross terms, in
        // place, then subtract its contraction with each bin's amplitude sensitivities.
        var row = _row.AsSpan(0, free);
        for (var i = 0; i < parameters; i++)
        {
            for (var l = 0; l < free; l++)
                row[l] = cross[i, l];
            MathX.CholeskySolve(gram, row);

            for (var l = 0; l < free; l++)
                cross[i, l] = row[l];
        }

        // Each bin's column loses Σₗ (G⁻¹C)ᵢₗ · ∂r_k/∂λₗ, the part of ∂r/∂θ that the re-solved
        // amplitudes absorb. This is the variable-projection reduced Jacobian.
        for (var k = 0; k < bins; k++)
        {
            var dk = j.Col(k);
            var ak = ja.Col(k);

            for (var i = 0; i < parameters; i++)
            {
                var term = 0.0;
                for (var l = 0; l < free; l++)
                    term += cross[i, l] * ak[l];
                dk[i] -= term;
            }
        }
    }

    /// <summary>
    /// Solve the amplitudes at θ, caching the shapes, their derivatives, the amplitudes and the expected counts
    /// for both the objective and the information.
    /// </summary>
    /// <returns><see langword="false"/> when the evaluation or the solve failed.</returns>
    private bool Solve(ReadOnlySpan<double> x)
    {
        var parameters = Parameters;
        var shapes = Model.Shapes;
        var bins = Residuals;

        if (x.Length != parameters)
            throw new ArgumentException("x differs from the parameters.");

        // The cached result is reused only when θ matches bit for bit, so Evaluate followed by
        // Fisher at the same point costs a single solve. A failed θ is cached too and keeps
        // returning false until θ changes.
        if (_cached && x.SequenceEqual(_theta.AsSpan(0, parameters)))
            return _solved;

        // The cache is marked filled before the solve can fail, so a θ that fails is remembered as
        // failed instead of being retried.
        x.CopyTo(_theta);
        _cached = true;
        Solves++;
        _solved = false;

        var terms = Model.Pairs.Length;

        var s = _shapes.AsSpan(0, shapes * bins);
        if (!ProjectionKernel.Evaluate(Model, x, s, _derivatives.AsSpan(0, terms * bins)))
            return false;

        var offset = Offset;
        Solver.Reset(s.AsSpan2D(shapes, bins), offset, _box);

        var counts = _counts.AsSpan(0, bins);
        var amplitudes = _a.AsSpan(0, shapes);
        var outcome = ProjectionKernel.Solve(Solver, counts, amplitudes);

        // On any outcome other than convergence the amplitudes are zeroed, so Amplitudes never
        // reports a partial solve.
        if (outcome.Termination != Termination.Converged)
        {
            amplitudes.Clear();
            return false;
        }

        // The fitted expected counts per bin: the offset plus the amplitudes' combination of the shapes.
        var fits = s.AsSpan2D(shapes, bins);
        for (var k = 0; k < bins; k++)
        {
            var shape = fits.Col(k);
            // Worked example: with offset 0.5, amplitudes (2, 3) and shape values (0.1, 0.2) in
            // the bin, the expected count is 0.5 + 0.2 + 0.6 = 1.3.
            var fit = offset.IsEmpty ? 0.0 : offset[k];

            for (var a = 0; a < shapes; a++)
                fit += amplitudes[a] * shape[a];

            _g[k] = fit;
        }

        _solved = true;
        return true;
    }
}
