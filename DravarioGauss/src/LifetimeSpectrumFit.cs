using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

using static MathX;

/// <summary>
/// A sparse spectrum over a lifetime grid, fitted by Poisson maximum likelihood.
/// </summary>
/// <remarks>
/// Each bin's expected count is a nonnegative mix of one decay shape per
/// grid lifetime plus an optional flat background. The spectrum minimizes
/// the Poisson misfit minus alpha times its entropy against a default spread
/// evenly over the logarithm of the lifetime. Alpha is either given or found
/// where the evidence condition changes sign.
/// </remarks>
public sealed class LifetimeSpectrumFit
{
    private const double Rise = 30d;
    private const double WholeStep = 1e-8;
    private const double Floor = 1e-300;
    private const int MaxSolves = 60;

    private const byte Line = 0, Log = 1, Out = 2;

    /// <summary>Gets or sets the relative gradient tolerance against a mode's own count.</summary>
    public double GradientTolerance { get; set; } = 1e-12;

    /// <summary>Gets or sets the Newton iteration cap.</summary>
    public int MaxIterations { get; set; } = 500;

    /// <summary>Gets or sets the number of worker threads; 1 keeps the fit sequential.</summary>
    public int Threads { get; set; } = 1;

    // The problem and the scratch buffers, grown by Reset and reused by
    // every solve of this fit.
    private double[] _basis = [];
    private double[] _sums = [];
    private double[] _m = [];
    private double[] _floor = [];
    private double[] _flat = [];
    private double[] _x = [];
    private double[] _trial = [];
    private double[] _g = [], _gTrial = [];
    private double[] _n = [];
    private double[] _w = [];
    private double[] _gradient = [], _step = [], _scale = [], _hessian = [], _factor = [], _inverse = [], _fixed = [], _rate = [], _y = [];
    private byte[] _path = [];
    private int[] _solved = [];
    private int _k, _p, _t, _q;
    private double _zero, _total, _flatSum;
    private ParallelOptions? _parallel;

    // One solve's scale and cost and, where it converged, the terms of its
    // evidence.
    private struct Point
    {
        public double Alpha;
        public double Cost;
        public double Deviance;
        public double Entropy;
        public double Good;
        public double Evidence;
        public bool Solved;

        /// <summary>
        /// The stationarity condition of the evidence in alpha: -2 alpha S equals the number of
        /// good measurements. Root looks for its zero.
        /// </summary>
        public readonly double Condition => -2 * Alpha * Entropy - Good;
    }

    /// <summary>Gets a grid of lifetimes geometric over its ends.</summary>
    /// <param name="first">The first lifetime; larger than zero, the fastest component's.</param>
    /// <param name="last">The last lifetime; larger than <paramref name="first"/>, the delayed tail's.</param>
    /// <param name="count">The number of points, first and last among them.</param>
    /// <returns>The grid as an owned array.</returns>
    public static double[] Grid(double first, double last, int count)
    {
        if (!(first > 0) || !(last > first) || double.IsInfinity(last))
        {
            throw new ArgumentException($"[{first}, {last}] is not a range of lifetimes", nameof(last));
        }

        if (count < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "must be at least 2");
        }

        double lo = Math.Log(first), step = (Math.Log(last) - lo) / (count - 1);
        var lifetimes = new double[count];
        for (int i = 0; i < count; i++)
        {
            // Grid spacing is even in the logarithm. For example, 0.1 to 10 with 3 points gives
            // 0.1, 1, 10.
            lifetimes[i] = Math.Exp(lo + (i * step));
        }

        // The ends exactly, not by reconstruction.
        lifetimes[0] = first;
        // Exp(Log(last)) may differ from last by rounding, which matters where the ends are
        // compared or shared with the basis.
        lifetimes[^1] = last;
        return lifetimes;
    }

    /// <summary>Fits over lifetimes, the background shape free at its own scale unless told otherwise.</summary>
    public static LifetimeSpectrumFitResult Fit(
        ReadOnlySpan<int> counts,
        ReadOnlySpan2D<double> basis,
        ReadOnlySpan<double> lifetimes,
        bool background = true,
        double? alpha = null,
        CancellationToken ct = default) =>
        new LifetimeSpectrumFit().Run(counts, basis, lifetimes, background, alpha, ct);

    /// <summary>Fits with its own fit object; see the type for the rules.</summary>
    public LifetimeSpectrumFitResult Run(
        ReadOnlySpan<int> counts,
        ReadOnlySpan2D<double> basis,
        ReadOnlySpan<double> lifetimes,
        bool background = true,
        double? alpha = null,
        CancellationToken ct = default)
    {
        var flat = new double[background ? counts.Length : 0];
        flat.AsSpan().Fill(1);
        return Run(counts, basis, lifetimes, flat, alpha, ct);
    }

    /// <summary>Fits with its own flat shape; see the type for the rules.</summary>
    public LifetimeSpectrumFitResult Run(
        ReadOnlySpan<int> counts,
        ReadOnlySpan2D<double> basis,
        ReadOnlySpan<double> lifetimes,
        ReadOnlySpan<double> flat,
        double? alpha = null,
        CancellationToken ct = default)
    {
        Check(counts, basis, lifetimes, flat, alpha);
        Reset(counts, basis, lifetimes, flat);
        _parallel = Threads > 1 ? new ParallelOptions { MaxDegreeOfParallelism = Threads } : null;

        var point = new Point();
        int solves = 0, iterations = 0, evaluations = 0;
        double initial = double.NaN;
        Termination termination;
        if (alpha is double given)
        {
            // With a given alpha there is a single solve and no search.
            termination = Solve(given, ct, ref point, ref iterations, ref evaluations, ref initial);
            solves = 1;
        }
        else
        {
            termination = Root(ct, ref point, ref solves, ref iterations, ref evaluations, ref initial);
        }

        return Result(termination, point, solves, iterations, evaluations, initial, lifetimes);
    }

    /// <summary>One solve at a given scale, its evidence at the mode on success.</summary>
    private Termination Solve(double alpha, CancellationToken ct, ref Point point, ref int iterations, ref int evaluations, ref double initial)
    {
        point = new Point { Alpha = alpha };
        var termination = Newton(alpha, ct, ref iterations, ref evaluations, ref initial, out double deviance);
        point.Cost = deviance;
        if (termination is not Termination.Converged)
        {
            return termination;
        }

        Curvature(alpha);
        if (!Factor())
        {
            return Termination.Failure;
        }

        Evidence(alpha, ref point);
        return termination;
    }

    /// <summary>The scale maximizing the evidence, its solve and evidence left in the point.</summary>
    /// <remarks>
    /// Brackets the sign change of the condition in the logarithm of the
    /// scale by steps of a decade, then narrows the bracket by regula falsi
    /// with the Illinois halving. Every try is a full solve; a failed one
    /// ends the search, and <see cref="MaxSolves"/> bounds it.
    /// </remarks>
    private Termination Root(CancellationToken ct, ref Point point, ref int solves, ref int iterations, ref int evaluations, ref double initial)
    {
        double total = 0;
        for (int i = 0; i < _t; i++)
        {
            total += _n[i];
        }

        // The search starts at alpha = k / total count. For example, 50 shapes and 10000 counts
        // give 0.005, taken in the logarithm.
        double lower = Math.Log(_k / total), upper = lower;
        var termination = Solve(Math.Exp(lower), ct, ref point, ref iterations, ref evaluations, ref initial);
        solves++;
        if (termination is not Termination.Converged)
        {
            return termination;
        }

        double yLower = point.Condition, yUpper = yLower;
        double step = yLower < 0 ? Math.Log(10) : -Math.Log(10);
        // The search steps a decade at a time toward the sign change until it brackets it. The
        // condition grows with alpha here, so a negative start steps up. The loop also stops on an
        // exact zero, and then the narrowing loop below ends at once.
        while (Math.Sign(yUpper) == Math.Sign(yLower) && yUpper != 0)
        {
            if (solves == MaxSolves)
            {
                return Termination.NoConvergence;
            }

            lower = upper;
            yLower = yUpper;
            upper += step;
            termination = Solve(Math.Exp(upper), ct, ref point, ref iterations, ref evaluations, ref initial);
            solves++;
            if (termination is not Termination.Converged)
            {
                return termination;
            }

            yUpper = point.Condition;
        }

        int exchange = 0;
        double y = yUpper;

        while (Math.Abs(y) > 1e-10 * Math.Max(1, point.Good) && Math.Abs(upper - lower) > 1e-12 * Math.Max(1, Math.Abs(lower)))
        {
            if (solves == MaxSolves)
            {
                return Termination.NoConvergence;
            }

            // Regula falsi works in the logarithm of alpha: the secant through (lower, yLower) and
            // (upper, yUpper) is cut at zero. For example, lower 0, yLower -2, upper 2.3, yUpper 3
            // give 0.92.
            double scale = (lower * yUpper - upper * yLower) / (yUpper - yLower);
            termination = Solve(Math.Exp(scale), ct, ref point, ref iterations, ref evaluations, ref initial);
            solves++;
            if (termination is not Termination.Converged)
            {
                return termination;
            }

            y = point.Condition;

            if (Math.Sign(y) == Math.Sign(yUpper))
            {
                upper = scale;
                yUpper = y;
                // Illinois rule: when the same end is kept twice in a row, the kept end's value is
                // halved. This stops regula falsi from stalling on one side of a curved condition.
                if (exchange == -1)
                {
                    yLower /= 2;
                }

                exchange = -1;
            }
            else
            {
                lower = scale;
                yLower = y;
                if (exchange == 1)
                {
                    yUpper /= 2;
                }

                exchange = 1;
            }
        }

        return Termination.Converged;
    }

    /// <summary>One solve: damped, projected Newton at a fixed scale.</summary>
    private Termination Newton(double alpha, CancellationToken ct, ref int iterations, ref int evaluations, ref double initial, out double f)
    {
        var x = _x.AsSpan(.._p);
        var g = _g.AsSpan(.._t);
        var gradient = _gradient.AsSpan(.._p);
        var trial = _trial.AsSpan(.._p);
        var gTrial = _gTrial.AsSpan(.._t);

        Model(x, g);
        f = Cost(x, g, alpha);
        evaluations++;
        if (double.IsNaN(initial))
        {
            initial = f;
        }

        if (double.IsPositiveInfinity(f))
        {
            return Termination.Failure;
        }

        int iteration = 0;
        while (true)
        {
            Gradient(x, g, alpha, gradient);
            if (Optimal(x, gradient))
            {
                return Termination.Converged;
            }

            if (iteration == MaxIterations)
            {
                return Termination.NoConvergence;
            }

            if (ct.IsCancellationRequested)
            {
                return Termination.Stopped;
            }

            iterations++;

            // Components pulled hard upward (gradient below -Rise·alpha) first jump along their
            // own coordinate. A full Newton step from a tiny value would take many halvings.
            if (Rescue(alpha, x, g, gradient))
            {
                f = Cost(x, g, alpha);
                evaluations++;
            }
            else
            {
                Curvature(alpha);
                bool stepped = false;
                // Mu grows tenfold after min(alpha, 0.01) and gives up past 1e8. This allows at
                // most about ten damped tries per iteration.
                for (double mu = 0; mu <= 1e8 && !stepped; mu = Damper(mu, alpha))
                {
                    if (Direction(alpha, mu, out double decrement)
                        && decrement > 0)
                    {
                        // A modeled decrement below WholeStep is taken once the
                        // cost is finite; a larger one needs a sufficient decrease.
                        for (double t = 1; t >= 1e-12; t /= 2)
                        {
                            Walk(x, t, trial);
                            Model(trial, gTrial);
                            double trialCost = Cost(trial, gTrial, alpha);
                            evaluations++;
                            // A trial with infinite cost, from a bin with counts but zero
                            // expectation, is never accepted.
                            if (double.IsFinite(trialCost)
                                && (decrement < WholeStep || trialCost <= f - 1e-4 * t * decrement))
                            {
                                trial.CopyTo(x);
                                gTrial.CopyTo(g);
                                f = trialCost;
                                stepped = true;
                                break;
                            }
                        }
                    }
                }

                if (!stepped)
                {
                    return Termination.Failure;
                }
            }

            iteration++;
        }
    }

    /// <summary>Raises mu, the marquardt damping each outer iteration takes on from zero.</summary>
    /// <param name="mu">The damping of the try just taken, zero at first.</param>
    /// <param name="alpha">The regularization of the solve.</param>
    /// <returns>The minimum of alpha and 0.01 after zero; ten times mu after that.</returns>
    private static double Damper(double mu, double alpha) =>
        mu == 0 ? Math.Min(alpha, 0.01) : 10 * mu;

    /// <summary>
    /// Moves each grid component whose gradient falls below -Rise alpha
    /// along its own coordinate to the zero of its gradient, found by
    /// bisection in the logarithm between its value and the total over its
    /// shape sum; the expected counts follow the move.
    /// </summary>
    private bool Rescue(double alpha, Span<double> x, Span<double> g, ReadOnlySpan<double> gradient)
    {
        bool stepped = false;
        for (int j = 0; j < _k; j++)
        {
            if (gradient[j] < -Rise * alpha
                && _sums[j] != 0
                && !(-gradient[j] <= GradientTolerance * Math.Max(1, _sums[j])))
            {
                // The bracket's upper end is the level at which this shape alone would account for
                // every count. Past it the data part of the gradient is positive.
                double from = Math.Log(x[j]), to = Math.Log(_total / _sums[j]);

                // Only where the upper end lies at or past the zero.
                if (to > from && !(Alone(j, Math.Exp(to), alpha, x[j], g) <= 0))
                {
                    for (int search = 0; search < 100 && to - from > 1e-12; search++)
                    {
                        double middle = 0.5 * (from + to);
                        if (Alone(j, Math.Exp(middle), alpha, x[j], g) < 0)
                        {
                            from = middle;
                        }
                        else
                        {
                            to = middle;
                        }
                    }

                    double v = Math.Exp(0.5 * (from + to)), delta = v - x[j];
                    var basis = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
                    for (int b = 0; b < _t; b++)
                    {
                        // Only the changed component's contribution to the expected counts is
                        // updated, so the later components see the moved value.
                        g[b] += delta * basis[j, b];
                    }

                    x[j] = v;
                    stepped = true;
                }
            }
        }

        return stepped;
    }

    /// <summary>The gradient along component j at v, the others held, g being the expected counts with the component at <paramref name="at"/>.</summary>
    private double Alone(int j, double v, double alpha, double at, ReadOnlySpan<double> g)
    {
        var basis = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
        // Alone at v: the shape sum plus alpha log(v/m) less sum n·y/(g + (v - at)·y). This is the
        // gradient along component j as if g had been recomputed at v.
        double gradient = _sums[j] + (alpha * Math.Log(v / _m[j])), delta = v - at;
        for (int b = 0; b < _t; b++)
        {
            double y = basis[j, b];
            if (y > 0 && _n[b] > 0)
            {
                gradient -= _n[b] * y / (g[b] + (delta * y));
            }
        }

        return gradient;
    }

    /// <summary>The direction Newton takes on, packing its solution into the steps and paths.</summary>
    /// <remarks>
    /// Grid components whose scaled data curvature stays below alpha step in
    /// the logarithm at a capped rate, the others linearly. A linear step
    /// that would empty a component is replaced by the matching logarithmic
    /// move, the component fixed and the rest solved again.
    /// </remarks>
    private bool Direction(double alpha, double mu, out double decrement)
    {
        var x = _x.AsSpan(.._p);
        var gradient = _gradient.AsSpan(.._p);
        var hessian = _hessian.AsSpan(..(_p * _p)).AsSpan2D(_p, _p);
        var step = _step.AsSpan(.._p);
        var fixedStep = _fixed.AsSpan(.._p);
        step.Clear();
        fixedStep.Clear();
        decrement = 0;

        for (int j = 0; j < _q; j++)
        {
            // A component whose scaled data curvature (the diagonal less alpha) is below alpha is
            // governed by the entropy. It steps in the logarithm so it cannot cross zero.
            _path[j] = j < _k && hessian[j, j] - alpha < alpha ? Log : Line;
        }

        // A flat component left out of the solve stays put.
        for (int j = _q; j < _p; j++)
        {
            _path[j] = Out;
        }

        int m;
        Span2D<double> factor;
        Span<double> y;
        bool releases;
        // Each pass fixes the components whose linear step would empty them. It then solves again
        // with their fixed moves on the right-hand side, until no component is released. The loop
        // ends because a fixed component is never freed within the pass.
        do
        {
            m = 0;
            for (int j = 0; j < _q; j++)
            {
                if (_path[j] != Out)
                {
                    _solved[m++] = j;
                }
            }

            factor = _factor.AsSpan(..(m * m)).AsSpan2D(m, m);
            y = _y.AsSpan(..m);

            for (int a = 0; a < m; a++)
            {
                int j = _solved[a];
                double yj = -_scale[j] * gradient[j];

                // The fixed columns' moves go to the right-hand side.
                for (int b = 0; b < _q; b++)
                {
                    if (_path[b] == Out)
                    {
                        yj -= Lower(hessian, j, b) * fixedStep[b];
                    }
                }

                y[a] = yj;

                // Lower triangle only.
                for (int b = a; b < m; b++)
                {
                    factor[b, a] = Lower(hessian, _solved[b], j);
                }

                // Marquardt damping scales the diagonal by 1 + mu. Mu starts at zero and is raised
                // by Damper until the Cholesky factorization succeeds and a step is accepted.
                factor[a, a] *= 1 + mu;
            }

            if (m > 0)
            {
                if (!Cholesky(factor, 1e-11))
                {
                    return false;
                }

                CholeskySolve(factor, y);
            }

            releases = false;
            for (int a = 0; a < m; a++)
            {
                int j = _solved[a];
                double u = _scale[j] * y[a];
                step[j] = u;

                // A linear step that would empty the component becomes its
                // logarithmic counterpart, and the component is fixed.
                if (_path[j] == Line && x[j] > 0 && u <= -x[j])
                {
                    _path[j] = Out;
                    // For a grid component, the linear step u becomes x(e^{u/x} - 1). This stays
                    // above -x, so the value stays positive. The flat component may drop exactly
                    // to zero.
                    double v = j < _k ? x[j] * (Math.Exp(u / x[j]) - 1) : -x[j];
                    // The fixed move is held in scaled units, since the solved system works on
                    // steps divided by _scale.
                    fixedStep[j] = v / _scale[j];
                    step[j] = v;
                    releases = true;
                }
            }
        }
        while (releases);

        for (int j = 0; j < _q; j++)
        {
            // A growing component whose curvature would reach alpha on the
            // way steps linearly.
            if (_path[j] == Log && step[j] > 0
                && (hessian[j, j] - alpha) * (1 + (step[j] / x[j])) >= alpha)
            {
                _path[j] = Line;
            }

            if (_path[j] == Log)
            {
                double excess = hessian[j, j] - alpha;
                // This caps the logarithmic rate at the growth that would bring the curvature up
                // to alpha, log(alpha/excess). With no data curvature, the cap is the growth at
                // which the component alone would explain all counts. The cap is never below 0 and
                // at most 700, which keeps exp finite.
                double baseline = excess > 0
                    ? Math.Log(alpha / excess)
                    : Math.Log(_total / Math.Max(_sums[j], Floor) / x[j]);
                _rate[j] = Math.Min(step[j] / x[j],
                    Math.Min(Math.Max(baseline, 0), 700));
                step[j] = x[j] * _rate[j];
            }

            // Newton's own prediction of the decrease.
            decrement -= gradient[j] * step[j];
        }

        return true;
    }

    /// <summary>One lower-triangle entry of a dense column-major (k, k) Hessian read in either order.</summary>
    private static double Lower(Span2D<double> h, int r, int c) => r < c ? h[c, r] : h[r, c];

    /// <summary>Where the point is when the step is taken to the fraction t.</summary>
    private void Walk(ReadOnlySpan<double> x, double t, Span<double> trial)
    {
        for (int i = 0; i < _p; i++)
        {
            double v = _path[i] == Log ? x[i] * Math.Exp(t * _rate[i]) : x[i] + (t * _step[i]);
            // Grid components are clamped at their floor, Floor·m, so Log and Entropy stay finite.
            // A flat value below the tiny level _zero snaps to exactly zero.
            trial[i] = i < _k
                ? Math.Max(_floor[i], v)
                : (v < _zero ? 0 : v);
        }
    }

    /// <summary>The first-order test: no component able to lower the cost, each at its floor only able to by falling.</summary>
    private bool Optimal(ReadOnlySpan<double> x, ReadOnlySpan<double> gradient)
    {
        for (int i = 0; i < _p; i++)
        {
            double floor = i < _k ? _floor[i] : 0;

            // At the floor only a negative gradient counts, because the projection forbids falling
            // further. The tolerance is relative to the shape's own sum with at least 1.
            if ((x[i] > floor ? Math.Abs(gradient[i]) : -gradient[i]) > GradientTolerance * Math.Max(1, _sums[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The scaled Hessian of the cost at the current point.</summary>
    /// <remarks>
    /// The data part uses the weights n / g², the grid components scaled by
    /// the square roots of their values and the flat component by the
    /// inverse root of its diagonal; alpha is added on the grid diagonal.
    /// </remarks>
    private void Curvature(double alpha)
    {
        var x = _x.AsSpan(.._p);
        var g = _g.AsSpan(.._t);
        var weights = _w.AsSpan(.._t);
        for (int t = 0; t < _t; t++)
        {
            // Bins with no counts add no curvature. Their Poisson term is linear in g, and the
            // weight n/g² also avoids dividing by a zero g.
            weights[t] = _n[t] > 0 ? _n[t] / (g[t] * g[t]) : 0;
        }

        var basis = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
        var hessian = _hessian.AsSpan(..(_p * _p)).AsSpan2D(_p, _p);
        NormalMatrix(basis, weights, hessian, _parallel);

        _q = _p;
        for (int i = 0; i < _k; i++)
        {
            // Grid components are scaled by √x, so the entropy curvature 1/x becomes exactly alpha
            // on the scaled diagonal.
            _scale[i] = Math.Sqrt(x[i]);
        }

        if (_p > _k)
        {
            double curvature = hessian[_k, _k];
            // The flat component is scaled by the inverse root of its curvature, so its scaled
            // diagonal is 1. With no curvature the scale is 1.
            _scale[_k] = curvature > 0 ? 1 / Math.Sqrt(curvature) : 1;

            // A flat component at zero that would not grow stays out of the solve.
            if (x[_k] == 0 && _gradient[_k] >= 0)
            {
                _q = _k;
            }
        }

        for (int j = 0; j < _q; j++)
        {
            for (int i = j; i < _q; i++)
            {
                hessian[i, j] *= _scale[i] * _scale[j];
            }

            if (j < _k)
            {
                hessian[j, j] += alpha;
            }
        }
    }

    /// <summary>Factors the leading q block of the scaled Hessian.</summary>
    private bool Factor()
    {
        var scaled = _hessian.AsSpan(..(_p * _p)).AsSpan2D(_p, _p);
        var factor = _factor.AsSpan(..(_q * _q)).AsSpan2D(_q, _q);

        // Only the lower triangle of the leading q block.
        for (int j = 0; j < _q; j++)
        {
            for (int i = j; i < _q; i++)
            {
                factor[i, j] = scaled[i, j];
            }
        }

        return Cholesky(factor, 1e-11);
    }

    /// <summary>The evidence terms at the mode just factorized.</summary>
    private void Evidence(double alpha, ref Point point)
    {
        var factor = _factor.AsSpan(..(_q * _q)).AsSpan2D(_q, _q);
        var inverse = _inverse.AsSpan(..(_q * _q)).AsSpan2D(_q, _q);
        var x = _x.AsSpan(.._p);
        var g = _g.AsSpan(.._t);

        CholeskyInverse(factor, inverse);
        double trace = 0;
        for (int i = 0; i < _k; i++)
        {
            trace += inverse[i, i];
        }

        double logDeterminant = 0;
        for (int i = 0; i < _q; i++)
        {
            // log det of the scaled Hessian is twice the sum of the log Cholesky diagonals.
            logDeterminant += 2 * Math.Log(factor[i, i]);
        }

        point.Entropy = Entropy(x);
        double likelihood = Likelihood(g);
        point.Deviance = 2 * likelihood;
        // Good measurements are k - alpha·trace of the grid block of the inverse scaled Hessian.
        // Each well-determined component adds close to 1.
        point.Good = _k - (alpha * trace);

        // Log evidence: alpha·S minus the misfit, plus (k/2)log alpha, minus half the log
        // determinant. The flat scale's logarithm converts its scaled determinant entry back.
        point.Evidence = (alpha * point.Entropy) - likelihood + (0.5 * _k * Math.Log(alpha)) - (0.5 * logDeterminant)
            + (_q > _k ? Math.Log(_scale[_k]) : 0);
        point.Solved = true;
    }

    /// <summary>The result of the fit, the covariance NaN where no solve converged.</summary>
    private LifetimeSpectrumFitResult Result(
        Termination termination,
        Point point,
        int solves,
        int iterations,
        int evaluations,
        double initial,
        ReadOnlySpan<double> lifetimes)
    {
        int k = _k;
        var components = _x.AsSpan(0, k).ToArray();
        var covariance = new double[k * k];

        double flat = _p > k ? _x[k] : 0;
        // The flat error is 0 while converged but left out of the solve, and NaN when there is no
        // flat component.
        double flatError = _p > k ? 0 : double.NaN;

        if (point.Solved)
        {
            // The covariance with the scaling undone.
            var inverse = _inverse.AsSpan(..(_q * _q)).AsSpan2D(_q, _q);
            for (int i = 0; i < k; i++)
            {
                for (int j = 0; j < k; j++)
                {
                    // The √x scaling is undone on both sides: cov[i,j] = s_i · inv[j,i] · s_j.
                    covariance[(i * k) + j] = _scale[j] * inverse[j, i] * _scale[i];
                }
            }

            if (_q > k)
            {
                flatError = _scale[k] * Math.Sqrt(inverse[k, k]);
            }
        }
        else
        {
            Array.Fill(covariance, double.NaN);
            flatError = double.NaN;

            // Deviance and entropy of the last point reached.
            point.Deviance = 2 * Likelihood(_g.AsSpan(.._t));
            point.Entropy = Entropy(_x.AsSpan(.._k));

            point.Good = point.Evidence = double.NaN;
        }

        var outcome = new FitOutcome(termination, iterations, evaluations, initial, point.Cost);
        return new LifetimeSpectrumFitResult(outcome, solves, point.Alpha, lifetimes.ToArray(),
            components, covariance,
            flat, flatError, point.Deviance, point.Entropy, point.Good, point.Evidence);
    }

    /// <summary>The expected counts g = x . basis at x.</summary>
    private void Model(ReadOnlySpan<double> x, Span<double> g)
    {
        var basis = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
        for (int t = 0; t < _t; t++)
        {
            g[t] = Dot(x, basis.Col(t));
        }
    }

    /// <summary>The minimized cost at x: the likelihood, minus alpha entropy.</summary>
    private double Cost(ReadOnlySpan<double> x, ReadOnlySpan<double> g, double alpha)
    {
        double kernel = Likelihood(g);
        return double.IsPositiveInfinity(kernel) ? kernel : kernel - (alpha * Entropy(x));
    }

    /// <summary>The Poisson maximum likelihood misfit at expected g.</summary>
    private double Likelihood(ReadOnlySpan<double> g)
    {
        double misfit = 0;
        for (int t = 0; t < _t; t++)
        {
            double n = _n[t];

            if (n == 0)
            {
                // A bin with no counts contributes its expectation g.
                misfit += g[t];
            }
            else
            {
                // A bin with counts and no expectation cannot be fitted.
                if (!(g[t] > 0))
                {
                    return double.PositiveInfinity;
                }

                double deviance = PoissonDeviance.Residual((int)n, g[t]).Residual;
                // The misfit is half the squared deviance residual, so twice the misfit is the
                // Poisson deviance reported as Deviance.
                misfit += 0.5 * deviance * deviance;
            }
        }

        return misfit;
    }

    /// <summary>The entropy of the grid components against their defaults m; m must be positive.</summary>
    private double Entropy(ReadOnlySpan<double> x)
    {
        double entropy = 0;
        for (int i = 0; i < _k; i++)
        {
            double m = _m[i];
            // Skilling entropy: x - m - x log(x/m). It is zero at x = m and negative elsewhere, so
            // m must be positive.
            entropy += x[i] - m - (x[i] * Math.Log(x[i] / m));
        }

        return entropy;
    }

    /// <summary>The total gradient: likelihood plus regularization term.</summary>
    private void Gradient(ReadOnlySpan<double> x, ReadOnlySpan<double> g, double alpha, Span<double> gradient)
    {
        var basis = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
        // The Poisson gradient for each shape is its sum over bins less Σ n·y/g, so the shape sums
        // start the accumulation.
        _sums.AsSpan(.._p).CopyTo(gradient);
        for (int t = 0; t < _t; t++)
        {
            if (_n[t] > 0)
            {
                Axpy(-_n[t] / g[t], basis.Col(t), gradient);
            }
        }

        for (int i = 0; i < _k; i++)
        {
            gradient[i] += alpha * Math.Log(x[i] / _m[i]);
        }
    }

    /// <summary>Copies the problem across, the flat row the basis's last, and sizes the buffers.</summary>
    private void Reset(ReadOnlySpan<int> counts, ReadOnlySpan2D<double> basis, ReadOnlySpan<double> lifetimes, ReadOnlySpan<double> flat)
    {
        bool use = flat.Length > 0;
        int k = basis.Rows, t = basis.Cols, p = k + (use ? 1 : 0);

        Buffers.Grow(ref _basis, p * t);
        Buffers.Grow(ref _flat, t);
        Buffers.Grow(ref _n, t);
        Buffers.Grow(ref _g, t);
        Buffers.Grow(ref _gTrial, t);
        Buffers.Grow(ref _w, t);
        Buffers.Grow(ref _sums, p);
        Buffers.Grow(ref _m, k);
        Buffers.Grow(ref _floor, k);
        Buffers.Grow(ref _x, p);
        Buffers.Grow(ref _trial, p);
        Buffers.Grow(ref _gradient, p);
        Buffers.Grow(ref _step, p);
        Buffers.Grow(ref _scale, p);
        Buffers.Grow(ref _hessian, p * p);
        Buffers.Grow(ref _factor, p * p);
        Buffers.Grow(ref _inverse, p * p);
        Buffers.Grow(ref _fixed, p);
        Buffers.Grow(ref _rate, p);
        Buffers.Grow(ref _y, p);
        Buffers.Grow(ref _path, p);
        Buffers.Grow(ref _solved, p);

        _k = k;
        _p = p;
        _t = t;

        // The shapes and the flat row below them, with their sums over the bins.
        var sums = _sums.AsSpan(.._p);
        var rows = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
        sums.Clear();
        double total = 0, flatSum = 0;
        for (int t2 = 0; t2 < t; t2++)
        {
            for (int i = 0; i < k; i++)
            {
                rows[i, t2] = basis[i, t2];
                sums[i] += basis[i, t2];
            }

            if (use)
            {
                rows[k, t2] = flat[t2];
                sums[k] += flat[t2];
                _flat[t2] = flat[t2];
                flatSum += flat[t2];
            }

            _n[t2] = counts[t2];
            total += counts[t2];
        }

        _flatSum = flatSum;

        // A default per shape: the span in the logarithm of the lifetime it
        // covers, half the neighbours' distance inside and the full one at
        // the ends, scaled so the defaults explain the total count.
        double mass = 0;
        for (int i = 0; i < k; i++)
        {
            double lower = Math.Log(lifetimes[Math.Max(0, i - 1)]);
            double upper = Math.Log(lifetimes[Math.Min(k - 1, i + 1)]);
            // The default is the log-lifetime width each grid point covers. For example, three
            // points at log 0, 1, 3 give widths 1, 1.5 and 2 before normalization.
            _m[i] = k == 1 ? 1 : (i == 0 || i == k - 1 ? upper - lower : (upper - lower) / 2);
            mass += _m[i] * sums[i];
        }

        _total = total;
        for (int i = 0; i < k; i++)
        {
            // The defaults are normalized so that the default spectrum's expected total equals the
            // total count.
            _m[i] *= total / mass;
            _floor[i] = Floor * _m[i];
            _x[i] = _m[i];
        }

        // The flat component starts at its best level with the grid at its defaults.
        if (use)
        {
            // This must run after the grid components hold their defaults: Alone(mean) reads _x
            // and writes the grid's expected counts into _g.
            _x[k] = Alone(total / flatSum);
        }
    }

    /// <summary>The flat component's best level with the grid components held: the zero of <see cref="Slope"/> by geometric bisection.</summary>
    /// <remarks>
    /// Fills the expected counts of the grid components, then brackets the
    /// zero between a tiny level and one doubled from the mean until the
    /// slope turns nonnegative; a nonnegative slope at the tiny level
    /// returns that level.
    /// </remarks>
    private double Alone(double mean)
    {
        var responsibility = _g.AsSpan(.._t);
        var basis = _basis.AsSpan(..(_p * _t)).AsSpan2D(_p, _t);
        var x = _x.AsSpan(.._k);
        for (int t = 0; t < _t; t++)
        {
            responsibility[t] = Dot(x, basis.Col(t)[.._k]);
        }

        // Levels below 1e-9 of the mean count as zero. Walk later uses this same threshold to snap
        // the flat component to zero.
        _zero = 1e-9 * mean;
        double below = _zero, above = mean;
        if (Slope(below) >= 0)
        {
            return below;
        }

        // The doubling ends once the slope is nonnegative. The slope approaches the flat sum,
        // which is positive, as the level grows.
        while (Slope(above) < 0)
        {
            above *= 2;
        }

        for (int search = 0; search < MaxSolves; search++)
        {
            // Geometric bisection, because the level may span many decades between the tiny lower
            // end and the mean.
            double mid = Math.Sqrt(below * above);
            if (Slope(mid) < 0)
            {
                below = mid;
            }
            else
            {
                above = mid;
            }
        }

        return Math.Sqrt(below * above);
    }

    /// <summary>The derivative of the Poisson misfit in the flat level beta, the grid's expected counts held in the model buffer.</summary>
    private double Slope(double beta)
    {
        double slope = _flatSum;
        for (int t = 0; t < _t; t++)
        {
            double flat = _flat[t];
            if (_n[t] > 0)
            {
                slope -= _n[t] * flat / (_g[t] + (beta * flat));
            }
        }

        return slope;
    }

    /// <summary>Validates the inputs.</summary>
    private static void Check(ReadOnlySpan<int> counts, ReadOnlySpan2D<double> basis, ReadOnlySpan<double> lifetimes, ReadOnlySpan<double> flat, double? alpha)
    {
        int k = basis.Rows, t = basis.Cols;
        if (k < 1 || t < 1)
        {
            throw new ArgumentException("no shapes or no bins", nameof(basis));
        }

        if (counts.Length != t)
        {
            throw new ArgumentException($"{counts.Length} counts for {t} bins", nameof(counts));
        }

        if (flat.Length > 0)
        {
            if (flat.Length != t)
            {
                throw new ArgumentException($"a flat shape over {flat.Length} of {t} bins", nameof(flat));
            }

            double flatSum = 0;
            foreach (double value in flat)
            {
                if (!(value >= 0) || double.IsInfinity(value))
                {
                    throw new ArgumentException("the flat shape is not finite and >= 0", nameof(flat));
                }

                flatSum += value;
            }

            if (!(flatSum > 0))
            {
                throw new ArgumentException("the flat shape sees no bin", nameof(flat));
            }
        }

        if (lifetimes.Length != k)
        {
            throw new ArgumentException($"{lifetimes.Length} lifetimes for {k} shapes", nameof(lifetimes));
        }

        for (int i = 0; i < k; i++)
        {
            double lifetime = lifetimes[i];
            if (!(lifetime > 0) || double.IsInfinity(lifetime))
            {
                throw new ArgumentException($"lifetime {i} ({lifetime}) is not finite and > 0", nameof(lifetimes));
            }

            if (i > 0 && !(lifetime > lifetimes[i - 1]))
            {
                throw new ArgumentException($"lifetime {i} ({lifetime}) does not follow {lifetimes[i - 1]}", nameof(lifetimes));
            }
        }

        bool any = false;
        foreach (int count in counts)
        {
            if (count < 0)
            {
                throw new ArgumentException("a count is negative", nameof(counts));
            }

            any |= count > 0;
        }

        if (!any)
        {
            throw new ArgumentException("no count", nameof(counts));
        }

        double mass = 0;
        for (int t2 = 0; t2 < t; t2++)
        {
            for (int i = 0; i < k; i++)
            {
                double value = basis[i, t2];
                if (!(value >= 0) || double.IsInfinity(value))
                {
                    throw new ArgumentException("a shape is not finite and >= 0", nameof(basis));
                }

                mass += value;
            }
        }

        if (!(mass > 0))
        {
            throw new ArgumentException("no shape sees a bin", nameof(basis));
        }

        if (alpha is double given && (!(given > 0) || double.IsInfinity(given)))
        {
            throw new ArgumentOutOfRangeException(nameof(alpha), given, "must be finite and > 0");
        }
    }
}
