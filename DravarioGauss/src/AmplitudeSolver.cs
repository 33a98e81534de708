using System.Runtime.CompilerServices;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// The strengths of a basis' shapes in a histogram, by the Poisson likelihood.
/// </summary>
public sealed class AmplitudeSolver
{
    /// <summary>
    /// Column-major by bin, so Basis[k, j] is shape k at bin j; unlike the batch's copy.
    /// </summary>
    private double[] _basis = Array.Empty<double>(); // Shapes × Bins, one per row
    /// <summary>
    /// Used as the derivative of the objective's linear term and as the scale in ProjectedNorm.
    /// </summary>
    private double[] _sums = Array.Empty<double>();  // Σ_b A_bj
    private double[] _offset = Array.Empty<double>();
    private double[] _lower = Array.Empty<double>();
    private double[] _upper = Array.Empty<double>();

    // --- per solve: the bins in use, the model of every bin of them ---

    private int[] _bins = Array.Empty<int>();
    /// <summary>
    /// Only bins with counts above zero are kept: an empty bin adds nothing to the log term, whose
    /// weight is its count.
    /// </summary>
    private double[] _n = Array.Empty<double>(); // the count of the fitted bin, as a double
    private double[] _g = Array.Empty<double>();

    private double[] _gradient = Array.Empty<double>();
    private double[] _curvature = Array.Empty<double>();
    private double[] _factor = Array.Empty<double>();    // a free block's factor in place

    /// <summary>
    /// Newton steps whose decrement is under this are taken without evaluating the objective at
    /// their foot.
    /// </summary>
    private const double WholeStep = 0.0625;
    private const int Newton = 0, Scoring = 1; // styles: Newton's Hessian; the scoring matrix
    /// <summary>
    /// Each array holds one buffer per style, indexed by Newton or Scoring, so both trial points
    /// stay alive for comparison.
    /// </summary>
    private readonly double[][] _step = [Array.Empty<double>(), Array.Empty<double>()],
                                _zeroStep = [Array.Empty<double>(), Array.Empty<double>()];
    private readonly int[][] _free = [Array.Empty<int>(), Array.Empty<int>()],
                             _zero = [Array.Empty<int>(), Array.Empty<int>()];
    private readonly int[] _count = new int[2], _zeroCount = new int[2];
    private readonly double[][] _trial = [Array.Empty<double>(), Array.Empty<double>()],
                                _gTrial = [Array.Empty<double>(), Array.Empty<double>()];

    private double _offsetSum; // Σ a0_b

    public double GradientTolerance { get; set; } = 1e-11;
    public int MaxIterations { get; set; } = 50;

    private int _evaluations;

    public int Shapes { get; private set; }

    public int Bins { get; private set; }

    /// <summary>
    /// Sets the basis, the offset and the bounds of the strengths.
    /// </summary>
    /// <param name="basis">One shape per row, every bin one per column.</param>
    /// <param name="offset">Photons at every bin besides the shapes'; unset counts as no offset.</param>
    /// <param name="box">Holds the strengths while solving; unset counts as 0 not below, no bound above.</param>
    /// <exception cref="ArgumentException">No shapes or no bins, a shape, offset or lower bound not finite or below 0, or a size that differs.</exception>
    public void Reset(ReadOnlySpan2D<double> basis, ReadOnlySpan<double> offset = default, Bounds? box = null)
    {
        int m = basis.Rows;
        int n = basis.Cols;
        if (m < 1 || n < 1) throw new ArgumentException("No shapes or no bins.", nameof(basis));
        if (!offset.IsEmpty && offset.Length != n) throw new ArgumentException("The offset differs from the bins.", nameof(offset));
        if (box != null && box.Count != m) throw new ArgumentException("The box differs from the shapes.", nameof(box));
        // Buffers only grow, so a solver reset to a smaller basis reuses its larger arrays.
        if (_lower.Length < m)
        {
            (_lower, _upper) = (new double[m], new double[m]);
        }
        for (int j = 0; j < m; j++)
        {
            // Upper bounds are not checked; only lower bounds are required finite and
            // non-negative.
            _lower[j] = box != null ? box.Lower[j] : 0;
            _upper[j] = box != null ? box.Upper[j] : double.PositiveInfinity;
            // Not below zero nor infinite.
            if (!(_lower[j] >= 0) || double.IsInfinity(_lower[j])) throw new ArgumentException("A lower bound is not finite and >= 0.", nameof(box));
        }
        if (_basis.Length < m * n)
        {
            _basis = new double[m * n];
        }
        if (_bins.Length < n)
        {
            _bins = new int[n];
            (_n, _g, _offset) = (new double[n], new double[n], new double[n]);
            (_gTrial[0], _gTrial[1]) = (new double[n], new double[n]);
        }
        _offsetSum = 0;
        for (int j = 0; j < n; j++)
        {
            double a0 = offset.IsEmpty ? 0 : offset[j];
            // Not below zero nor infinite.
            if (!(a0 >= 0) || double.IsInfinity(a0)) throw new ArgumentException("An offset is not finite and >= 0.", nameof(offset));
            _offset[j] = a0;
            _offsetSum += a0;
        }
        if (_sums.Length < m)
        {
            (_sums, _gradient) = (new double[m], new double[m]);
            (_curvature, _factor) = (new double[m * m], new double[m * m]);
            // These buffers are sized by shapes and bins together with those above, so each grows
            // whenever its own size is exceeded.
            for (int k = 0; k < 2; k++)
            {
                (_free[k], _zero[k]) = (new int[m], new int[m]);
                (_step[k], _trial[k], _zeroStep[k]) = (new double[m], new double[m], new double[m]);
            }
        }
        (Shapes, Bins) = (m, n);
        var b = Basis;
        var sums = _sums.AsSpan(0, m);
        sums.Clear();
        for (int j = 0; j < n; j++)
        {
            for (int k = 0; k < m; k++)
            {
                double v = basis[k, j];
                // Not below zero nor infinite.
                if (!(v >= 0) || double.IsInfinity(v)) throw new ArgumentException("A shape is not finite and >= 0.");
                b[k, j] = v;
                sums[k] += v;
            }
        }
    }

    private Span2D<double> Basis => _basis.AsSpan(0, Shapes * Bins).AsSpan2D(Shapes, Bins);

    /// <summary>
    /// Σ_b of each shape of the basis.
    /// </summary>
    public ReadOnlySpan<double> Sums => _sums.AsSpan(0, Shapes);

    /// <summary>
    /// An even start: the counts above the offset shared alike by the shapes, clipped into their boxes.
    /// </summary>
    /// <exception cref="ArgumentException">Sizes differ.</exception>
    public void Start(ReadOnlySpan<int> counts, Span<double> a)
    {
        Check(counts, a);
        // Start from minus the offset, so the offset's share of the counts is not handed to the
        // shapes.
        double total = -_offsetSum;
        foreach (int c in counts) total += c;
        total = Math.Max(0, total);
        for (int j = 0; j < Shapes; j++)
            a[j] = Math.Clamp(_sums[j] > 0 ? total / (Shapes * _sums[j]) : 0.0, _lower[j], _upper[j]);
    }

    /// <summary>
    /// The strengths <paramref name="a"/> that minimize the objective on <paramref name="counts"/>,
    /// from the start in <paramref name="a"/>.
    /// </summary>
    /// <remarks>
    /// Short unclipped Newton steps are taken whole; otherwise the better of the Newton and the
    /// scoring step with a backtracking line search, and Levenberg-Marquardt on the scoring matrix
    /// where neither decreases the objective.
    /// </remarks>
    /// <exception cref="ArgumentException">Sizes differ, a count is negative, or a start is not finite and >= 0.</exception>
    public FitOutcome Solve(ReadOnlySpan<int> counts, Span<double> a)
    {
        Check(counts, a);
        int m = Shapes;
        int k = 0;
        for (int j = 0; j < Bins; j++)
        {
            if (counts[j] < 0) throw new ArgumentException("A count is negative.", nameof(counts));
            if (counts[j] > 0)
            {
                _bins[k] = j;
                _n[k++] = counts[j];
            }
        }
        for (int j = 0; j < m; j++)
        {
            // Not below zero nor infinite.
            if (!(a[j] >= 0) || double.IsInfinity(a[j])) throw new ArgumentException("A start is not finite and >= 0.");
            a[j] = Math.Clamp(a[j], _lower[j], _upper[j]);
        }
        // With no counts the likelihood falls as every strength falls, so all zeros is the answer,
        // lower bounds notwithstanding.
        if (k == 0)
        {
            a.Clear();
            return new FitOutcome(Termination.Converged, 0, 0, 0, 0);
        }
        var g = _g.AsSpan(0, k);
        var gradient = _gradient.AsSpan(0, m);
        var curvature = _curvature.AsSpan(0, m * m).AsSpan2D(m, m);
        _evaluations = 0;
        double f = Objective(a, g), initial;
        // A start whose model is zero at a counted bin has an infinite objective, from which no
        // descent can begin.
        if (double.IsPositiveInfinity(f)) return new FitOutcome(Termination.Failure, 0, _evaluations, f, f);
        initial = Cost(a, g);
        // While true, f does not match the current strengths and must be recomputed before it is
        // compared.
        bool stale = false; // f is stale after a whole Newton step
        int iterations = 0;
        Termination termination;
        while (true)
        {
            Gradient(g, gradient);
            // Checked before the iteration limit, so a point reached on the last iteration still
            // reports convergence.
            if (ProjectedNorm(a, gradient) <= GradientTolerance) { termination = Termination.Converged; break; }
            if (iterations == MaxIterations) { termination = Termination.NoConvergence; break; }
            iterations++;
            // A strength stuck at zero with a downhill gradient is moved by a one-dimensional
            // solve, since a step from the wall may not reach it.
            if (Rescue(a, g, gradient))
            {
                f = Objective(a, g);
                stale = false;
                continue;
            }
            Hessian(g, curvature);
            bool newtonOk = Direction(Newton, curvature, gradient, a);
            // Walk returning false means no clip took effect, so the step is exactly Newton's and
            // its short length can be trusted.
            if (newtonOk && Decrement(Newton, gradient) < WholeStep && !Walk(Newton, a, 1))
            {
                // A short unclipped Newton step, taken whole: the model at its foot, the objective left for later.
                Model(_trial[Newton].AsSpan(0, m), _gTrial[Newton].AsSpan(0, k));
                stale = true;
                Accept(Newton, a, g);
                continue;
            }
            // The line search below compares against f, so a stale value from a whole step must be
            // refreshed first.
            if (stale) { f = Objective(a, g); stale = false; }
            Fisher(a, curvature);
            bool scoringOk = Direction(Scoring, curvature, gradient, a);
            double fNewton = newtonOk ? Cost(Newton, a, 1, k) : double.PositiveInfinity;
            double fScoring = scoringOk ? Cost(Scoring, a, 1, k) : double.PositiveInfinity;
            if (!newtonOk && !scoringOk) { termination = Termination.Failure; break; }
            // Newton wins ties and whenever the scoring direction failed.
            int pick = scoringOk && fScoring < fNewton ? Scoring : Newton;
            double t = 1, ft = pick == Newton ? fNewton : fScoring;
            bool accepted = false;
            while (true)
            {
                double slope = 0;
                double[] trial = _trial[pick];
                for (int j = 0; j < m; j++) slope += gradient[j] * (trial[j] - a[j]);
                // The usual decrease test.
                if (ft <= f + 1e-4 * Math.Min(slope, 0)) { accepted = true; break; }
                t /= 2;
                // Below 1e-12 the step is too short to matter, and damping is tried instead.
                if (t < 1e-12) break;
                ft = Cost(pick, a, t, k);
            }
            if (accepted)
            {
                f = ft;
                Accept(pick, a, g);
                continue;
            }
            // Failure here leaves the strengths at the last accepted point.
            if (!Damped(a, g, gradient, curvature, ref f, k)) { termination = Termination.Failure; break; }
        }
        return new FitOutcome(termination, iterations, _evaluations, initial, Cost(a, g));
    }

    /// <summary>
    /// Levenberg-Marquardt on the scoring matrix: its diagonal raised until a step decreases the
    /// objective; false where none does.
    /// </summary>
    private bool Damped(Span<double> a, Span<double> g,
        ReadOnlySpan<double> gradient, Span2D<double> curvature, ref double f, int m)
    {
        int shapes = Shapes;
        double lambda = 1e-2;
        // Damping rises tenfold from 1e-2 to 1e8, at most eleven tries.
        while (lambda <= 1e8)
        {
            // The scoring matrix is rebuilt each try because the previous try scaled its diagonal
            // in place.
            Fisher(a, curvature);
            for (int j = 0; j < shapes; j++) curvature[j, j] *= 1 + lambda;
            // Style 1 is Scoring, so this overwrites the scoring direction and trial point.
            if (Direction(Scoring, curvature, gradient, a))
            {
                double ft = Cost(Scoring, a, 1, m);
                var trial = _trial[Scoring];
                double slope = 0;
                for (int j = 0; j < shapes; j++) slope += gradient[j] * (trial[j] - a[j]);
                if (ft <= f + 1e-4 * Math.Min(slope, 0))
                {
                    f = ft;
                    Accept(Scoring, a, g);
                    return true;
                }
            }
            lambda *= 10;
        }
        return false;
    }

    /// <summary>
    /// The Fisher information of the strengths <paramref name="a"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Fisher(ReadOnlySpan<double> a, Span2D<double> information)
    {
        if (a.Length != Shapes || information.Rows != Shapes || information.Cols != Shapes)
            throw new ArgumentException("Shapes differ.");
        var b = Basis;
        information.Clear();
        for (int j = 0; j < Bins; j++)
        {
            var shapes = b.Col(j);
            // Every bin is used here, including those with zero counts, since the information
            // depends on the model, not on the counts.
            double n = _offset[j];
            for (int k = 0; k < shapes.Length; k++) n += a[k] * shapes[k];
            FisherKernel.Bin(shapes, n, information);
        }
        FisherKernel.Mirror(information);
    }

    private void Check(ReadOnlySpan<int> counts, Span<double> a)
    {
        if (Shapes == 0) throw new InvalidOperationException("No shapes: Reset first.");
        if (counts.Length != Bins || a.Length != Shapes) throw new ArgumentException("Shapes differ.");
    }

    /// <summary>
    /// The direction of style <paramref name="s"/> under <paramref name="curvature"/> on the free
    /// block: the strengths off their walls, or at a wall and pointed away from it. Strengths whose
    /// step runs into their wall are set aside and the block solved again. False where the block is
    /// not positive definite or nothing is left.
    /// </summary>
    private bool Direction(int s, Span2D<double> curvature, ReadOnlySpan<double> gradient, ReadOnlySpan<double> a)
    {
        var free = _free[s];
        int n = 0;
        _zeroCount[s] = 0;
        for (int j = 0; j < a.Length; j++)
        {
            // A strength is free off its walls, or at a wall with the gradient pointing the step
            // back inside.
            if (a[j] > _lower[j] && a[j] < _upper[j]
                || a[j] <= _lower[j] && gradient[j] < 0 || a[j] >= _upper[j] && gradient[j] > 0)
            {
                free[n++] = j;
            }
        }
        while (n > 0)
        {
            var factor = _factor.AsSpan(0, n * n).AsSpan2D(n, n);
            for (int j = 0; j < n; j++)
            {
                for (int k = j; k < n; k++) factor[k, j] = curvature[free[k], free[j]];
            }
            // The factor holds only the lower triangle, copied from the matching entries of the
            // curvature.
            if (!MathX.Cholesky(factor)) return false;
            var step = _step[s].AsSpan(0, n);
            for (int j = 0; j < n; j++) step[j] = -gradient[free[j]];
            MathX.CholeskySolve(factor, step);
            int m = 0;
            for (int j = 0; j < n; j++)
            {
                int i = free[j];
                // A step that runs into the wall within a thousandth of its length.
                if (step[j] < 0 && a[i] - _lower[i] <= -1e-3 * step[j]
                    || step[j] > 0 && _upper[i] - a[i] <= 1e-3 * step[j])
                {
                    _zeroStep[s][_zeroCount[s]] = step[j];
                    _zero[s][_zeroCount[s]++] = i;
                    continue;
                }
                free[m++] = i;
            }
            // Stops once no strength was set aside; each round removes at least one, so the loop
            // ends.
            if (m == n)
            {
                _count[s] = n;
                return true;
            }
            n = m;
        }
        return false;
    }

    /// <summary>
    /// The decrement of style <paramref name="s"/>'s step: minus the gradient along it.
    /// </summary>
    private double Decrement(int s, ReadOnlySpan<double> gradient)
    {
        double p = 0;
        for (int j = 0; j < _count[s]; j++) p -= gradient[_free[s][j]] * _step[s][j];
        return p;
    }

    /// <summary>
    /// The trial point of style <paramref name="s"/> at <paramref name="t"/> times its steps, every
    /// strength clipped into its walls: true where any clip took effect.
    /// </summary>
    private bool Walk(int s, ReadOnlySpan<double> a, double t)
    {
        var point = _trial[s].AsSpan(0, a.Length);
        a.CopyTo(point);
        bool walked = false;
        for (int j = 0; j < _zeroCount[s]; j++)
        {
            int i = _zero[s][j];
            walked |= Clip(i, a[i] + t * _zeroStep[s][j], a[i], out point[i]);
        }
        for (int j = 0; j < _count[s]; j++)
        {
            int i = _free[s][j];
            walked |= Clip(i, a[i] + t * _step[s][j], a[i], out point[i]);
        }
        return walked;
    }

    /// <summary>
    /// <paramref name="raw"/> clipped into the walls of strength <paramref name="l"/>, true where the
    /// clip changed it and it differs from <paramref name="from"/>.
    /// </summary>
    private bool Clip(int l, double raw, double from, out double v)
    {
        v = Math.Clamp(raw, _lower[l], _upper[l]);
        // A clip that merely keeps a strength on the wall it already sat on does not count as
        // clipping.
        return v != raw && from != v;
    }

    /// <summary>
    /// The trial point at <paramref name="t"/> and its objective.
    /// </summary>
    private double Cost(int s, ReadOnlySpan<double> a, double t, int m)
    {
        Walk(s, a, t);
        return Objective(_trial[s].AsSpan(0, a.Length), _gTrial[s].AsSpan(0, m));
    }

    /// <summary>
    /// The trial point of style <paramref name="s"/> and its model become the current ones.
    /// </summary>
    private void Accept(int s, Span<double> a, Span<double> g)
    {
        _trial[s].AsSpan(0, a.Length).CopyTo(a);
        _gTrial[s].AsSpan(0, g.Length).CopyTo(g);
    }

    /// <summary>
    /// The model at the bins in use: the offset plus the shapes at the strengths <paramref name="a"/>.
    /// </summary>
    private void Model(ReadOnlySpan<double> a, Span<double> g)
    {
        var b = Basis;
        for (int j = 0; j < g.Length; j++)
        {
            var basis = b.Col(_bins[j]);
            double n = _offset[_bins[j]];
            for (int k = 0; k < basis.Length; k++) n += a[k] * basis[k];
            g[j] = n;
        }
    }

    /// <summary>
    /// The negative Poisson log-likelihood of <paramref name="a"/>, its constant left out; infinity
    /// where a model is not positive. The model goes into <paramref name="g"/>.
    /// </summary>
    private double Objective(ReadOnlySpan<double> a, Span<double> g)
    {
        _evaluations++;
        Model(a, g);
        double f = 0;
        // The linear term sums shape totals over all bins, counted or not; the offset's total is a
        // constant and is left out.
        for (int j = 0; j < Shapes; j++) f += a[j] * _sums[j];
        for (int j = 0; j < g.Length; j++)
        {
            // The negated test also catches NaN models.
            if (!(g[j] > 0)) return double.PositiveInfinity;
            f -= _n[j] * Math.Log(g[j]);
        }
        return f;
    }

    /// <summary>
    /// The reported cost at <paramref name="a"/> with its model <paramref name="g"/>: the model
    /// outside the bins in use plus half the squared deviance residuals.
    /// </summary>
    private double Cost(ReadOnlySpan<double> a, ReadOnlySpan<double> g)
    {
        // Unlike Objective this keeps the offset, so a perfect fit costs zero; the Max guards
        // against rounding below zero.
        double f = _offsetSum, chi2 = 0;
        for (int k = 0; k < Shapes; k++) f += a[k] * _sums[k];
        for (int j = 0; j < g.Length; j++)
        {
            f -= g[j];
            double r = PoissonDeviance.Residual((int)_n[j], g[j]).Residual;
            chi2 += 0.5 * r * r;
        }
        return Math.Max(0, f) + chi2;
    }

    /// <summary>
    /// The gradient of the objective at the model <paramref name="g"/>.
    /// </summary>
    private void Gradient(ReadOnlySpan<double> g, Span<double> gradient)
    {
        var b = Basis;
        _sums.AsSpan(0, Shapes).CopyTo(gradient);
        for (int j = 0; j < g.Length; j++)
        {
            var basis = b.Col(_bins[j]);
            // Only counted bins enter; empty bins add just their share of the shape sums already
            // copied in.
            double r = _n[j] / g[j];
            for (int k = 0; k < basis.Length; k++) gradient[k] -= r * basis[k];
        }
    }

    /// <summary>
    /// The largest projected gradient step of a strength, clipped into its walls and scaled by its
    /// shape's sum where that is above 1.
    /// </summary>
    private double ProjectedNorm(ReadOnlySpan<double> a, ReadOnlySpan<double> gradient)
    {
        double block = 0;
        for (int j = 0; j < a.Length; j++)
        {
            double d = a[j] - Math.Clamp(a[j] - gradient[j], _lower[j], _upper[j]);
            // Dividing by the sum where it exceeds 1 puts every strength's step in counts rather
            // than nominal units.
            block = Math.Max(block, Math.Abs(d) / Math.Max(1, _sums[j]));
        }
        return block;
    }

    /// <summary>
    /// Strengths at zero whose gradient points up are set, in place, to their minimum in that
    /// coordinate alone, at most their upper bound; the model follows.
    /// </summary>
    /// <returns>True where anything moved.</returns>
    private bool Rescue(Span<double> a, Span<double> g, ReadOnlySpan<double> gradient)
    {
        bool any = false;
        for (int j = 0; j < a.Length; j++)
        {
            // Only strengths exactly at zero are rescued, not those resting on a positive lower
            // bound.
            if (a[j] != 0 || gradient[j] >= 0 || _sums[j] <= 0) continue;
            double value = Alone(j, g);
            if (value > _upper[j])
            {
                var basis = Basis;
                // Alone has already added the shape at the unclipped value, so the excess above
                // the bound is taken back out of the model.
                for (int k = 0; k < g.Length; k++) g[k] -= (value - _upper[j]) * basis[j, _bins[k]];
                value = _upper[j];
            }
            a[j] = value;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// The minimum of the objective in strength <paramref name="l"/> alone, from zero: Newton on the
    /// root of its derivative within a bracket, bisected geometrically where a step leaves it. The
    /// model <paramref name="g"/> takes the shape at that strength.
    /// </summary>
    private double Alone(int l, Span<double> g)
    {
        var basis = Basis;
        double sum = 0;
        for (int k = 0; k < g.Length; k++) { if (basis[l, _bins[k]] > 0) sum += _n[k]; }
        // The derivative is negative at zero and non-negative at the counts under the shape
        // divided by its sum, so the minimum lies between.
        double lowest = 0, highest = sum / _sums[l], value = highest;
        for (int i = 0; i < 400; i++)
        {
            double top = _sums[l], bottom = 0;
            for (int k = 0; k < g.Length; k++)
            {
                double b = basis[l, _bins[k]];
                if (b == 0) continue;
                double term = _n[k] * b / (g[k] + value * b);
                top -= term;
                bottom += term * b / (g[k] + value * b);
            }
            if (top < 0) lowest = value;
            else highest = value;
            double step = value - top / bottom;
            if (!(step > lowest && step < highest))
            {
                // The geometric midpoint needs a positive lower end; from zero the upper end is
                // cut by 1024 instead.
                step = lowest > 0 ? Math.Sqrt(lowest * highest) : highest / 1024;
            }
            // Stops at a relative change of 1e-15 or an exact root; otherwise after 400
            // iterations.
            if (Math.Abs(step - value) <= 1e-15 * value || top == 0) break;
            value = step;
        }
        for (int k = 0; k < g.Length; k++) g[k] += value * basis[l, _bins[k]];
        return value;
    }

    /// <summary>
    /// The Hessian of the objective at the model <paramref name="g"/>: its lower half only.
    /// </summary>
    private void Hessian(ReadOnlySpan<double> g, Span2D<double> h)
    {
        var b = Basis;
        h.Clear();
        for (int j = 0; j < g.Length; j++)
        {
            var basis = b.Col(_bins[j]);
            // The Hessian weight is count over model squared; the Fisher matrix uses one over the
            // model, at every bin.
            double w = _n[j] / (g[j] * g[j]);
            for (int k = 0; k < basis.Length; k++)
            {
                double wk = w * basis[k];
                // Only i ≥ k is filled, which is all Direction reads.
                for (int i = k; i < basis.Length; i++) h[i, k] += wk * basis[i];
            }
        }
    }
}
