/*
 * Minimises half a sum of squared, optionally weighted and loss-corrected residuals, or a function
 * that supplies its own gradient and curvature, by damped steps inside optional box bounds. Run
 * checks sizes, grows the reusable buffers and picks a step solver; Loop then projects the start
 * into the box, differentiates, fixes a Jacobi scale once and iterates. Each iteration solves the
 * damped system, clamps the step, compares actual with predicted decrease, backtracks clamped
 * steps, and on acceptance re-differentiates and rebuilds the scaled gradient and diagonal. All
 * working arrays are fields, so runs on one instance reuse them. The final point is written back
 * into x.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;
namespace Dravario.Gauss;
/// <summary>Least squares optimisation by Levenberg-Marquardt</summary>
public sealed class LevenbergMarquardt
{
    /// <summary>
    /// MinDiagonal and MaxDiagonal bound each diagonal entry that the damping multiplies, so a zero
    /// column is still damped; damping above MaxDamping ends the run as a failure.
    /// </summary>
    private const double MinDiagonal = 1e-6, MaxDiagonal = 1e32, MaxDamping = 1e32;
    /// <summary>
    /// Created on first use and kept, so later runs with the same method reuse them.
    /// </summary>
    private QrStepSolver? _qr;
    private SvdStepSolver? _svd;
    private IResidualFunction? _residual;
    private IWeightedResidualFunction? _weighted;
    private IReducedFunction? _reduced;
    /// <summary>
    /// Current point; it and _trial are swapped as spans on each accepted step, so either array may
    /// hold the final point.
    /// </summary>
    private double[] _x = Array.Empty<double>();
    private double[] _trial = Array.Empty<double>();
    private double[] _scale = Array.Empty<double>();
    /// <summary>
    /// Scaled gradient and clamped scaled diagonal, rebuilt by Accept at each accepted point.
    /// </summary>
    private double[] _g = Array.Empty<double>();
    private double[] _d = Array.Empty<double>();
    /// <summary>
    /// The solver's step in scaled coordinates, and the same step in parameter units, where delta =
    /// scale * step.
    /// </summary>
    private double[] _step = Array.Empty<double>();
    private double[] _delta = Array.Empty<double>();
    /// <summary>
    /// Marks parameters that sit on a bound with the gradient pointing outward; passed to the
    /// solver.
    /// </summary>
    private bool[] _active = Array.Empty<bool>();
    private double[] _r = Array.Empty<double>();
    private double[] _rTrial = Array.Empty<double>();
    /// <summary>
    /// Laid out as parameters by residuals, so each column holds one residual's derivatives.
    /// </summary>
    private double[] _jacobian = Array.Empty<double>();
    private double[] _w = Array.Empty<double>();
    /// <summary>
    /// Gradient and curvature written by a reduced function; Accept scales the curvature in place.
    /// </summary>
    private double[] _gradient = Array.Empty<double>();
    private double[] _curvature = Array.Empty<double>();
    private readonly NormalEquationsSolver _normal = new NormalEquationsSolver();
    /// <summary>
    /// Reset at the start of every loop with the first cost and the nonmonotonic allowance.
    /// </summary>
    private readonly StepEvaluator _evaluator = new StepEvaluator(0, 0);
    /// <summary>Minimize a differentiable function, updating `x` in place</summary>
    public static FitOutcome Minimize(IResidualFunction f, Span<double> x, Bounds? bounds = null, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Action<IterationSummary>? progress = null)
        => new LevenbergMarquardt().Run(f, x, bounds, options, ct, progress);
    /// <summary>Minimize a differentiable function, updating `x` in place</summary>
    public static FitOutcome Minimize(IReducedFunction f, Span<double> x, Bounds? bounds = null, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Action<IterationSummary>? progress = null)
        => new LevenbergMarquardt().Run(f, x, bounds, options, ct, progress);
    /// <summary>Minimize over `f.Parameters` parameters, updating `x` in place</summary>
    public FitOutcome Run(IResidualFunction f, Span<double> x, Bounds? bounds = null, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Action<IterationSummary>? progress = null)
    {
        options ??= LevenbergMarquardtOptions.Default;
        options.Validate();
        int p = f.Parameters, n = f.Residuals;
        Check(x, bounds, p);
        Reserve(p, n);
        _residual = f;
        // Null unless the function also supplies weights, in which case Differentiate asks it for
        // them.
        _weighted = f as IWeightedResidualFunction;
        _reduced = null;
        // Any method other than QR or SVD falls back to the normal equations solver.
        IStepSolver solver = options.StepMethod switch {
            LeastSquaresMethod.Qr => _qr ??= new QrStepSolver(),
            LeastSquaresMethod.Svd => _svd ??= new SvdStepSolver(),
            _ => _normal };
        // One thread gives null, which is the serial path; these options only reach solver
        // preparation.
        var parallel = options.Threads <= 1 ? null : new ParallelOptions() { MaxDegreeOfParallelism = options.Threads };
        return Loop(x, bounds, options, solver, parallel, ct, progress);
    }
    /// <summary>Minimize a reduced function, updating `x` in place</summary>
    public FitOutcome Run(IReducedFunction f, Span<double> x, Bounds? bounds = null, LevenbergMarquardtOptions? options = null, CancellationToken ct = default, Action<IterationSummary>? progress = null)
    {
        options ??= LevenbergMarquardtOptions.Default;
        options.Validate();
        if (options.StepMethod != LeastSquaresMethod.NormalEquations)
            throw new ArgumentException("a reduced function has no Jacobian to factor: the normal equations only", nameof(options));
        if (options.Loss is not null)
            throw new ArgumentException("a loss applies per residual, which a reduced function has summed", nameof(options));
        int p = f.Parameters;
        Check(x, bounds, p);
        // There are no residuals, so only the parameter-sized buffers and the curvature matrix are
        // needed.
        Reserve(p, 0);
        _reduced = f;
        _residual = null;
        _weighted = null;
        return Loop(x, bounds, options, _normal, null, ct, progress);
    }
    private FitOutcome Loop(Span<double> x, Bounds? bounds, LevenbergMarquardtOptions o, IStepSolver solver, ParallelOptions? parallel, CancellationToken ct, Action<IterationSummary>? progress)
    {
        int p = x.Length;
        // Without bounds these are empty spans, which Project, Activate and GradientNorm read as
        // unbounded.
        ReadOnlySpan<double> lower = bounds?.Lower ?? default, upper = bounds?.Upper ?? default;
        var cur = _x.AsSpan(0, p); var trial = _trial.AsSpan(0, p);
        // The loop works on a copy projected into the box; x itself is written only at the end.
        x.CopyTo(cur); Project(cur, lower, upper);
        var scale = _scale.AsSpan(0, p);
        var g = _g.AsSpan(0, p); var diagonal = _d.AsSpan(0, p);
        var step = _step.AsSpan(0, p); var delta = _delta.AsSpan(0, p);
        var active = bounds is null ? default : _active.AsSpan(0, p);
        var loss = o.Loss;
        int evaluations = 1;
        // Derivatives at the start fill the buffers that Scaling and Accept read. A NaN cost ends
        // the run as a failure after zero iterations.
        double cost = Differentiate(cur, loss), initial = cost;
        if (double.IsNaN(cost)) { cur.CopyTo(x); return new FitOutcome(Termination.Failure, 0, evaluations, cost, cost); }
        var evaluator = _evaluator; evaluator.Reset(cost, o.NonmonotonicSteps);
        // Must precede Accept, because Scaling reads the raw Jacobian while Accept scales it in
        // place. A column with squared norm 9 gets scale 1/(1+3) = 0.25, and the scale stays fixed
        // for the whole run.
        Scaling(o.JacobiScaling, scale);
        Accept(scale, g, diagonal, solver, parallel);

        Activate(cur, g, lower, upper, active);
        double damping = o.InitialDamping, rise = 2;
        int iteration = 0;
        var termination = Termination.NoConvergence;
        // A projected gradient already within tolerance means Converged with zero iterations.
        double gradient = GradientNorm(cur, g, scale, lower, upper);
        if (gradient <= o.GradientTolerance) termination = Termination.Converged;

        while (termination == Termination.NoConvergence && iteration < o.MaxIterations)
        {
            // Cancellation is checked once per iteration, before any new evaluation.
            if (ct.IsCancellationRequested) { termination = Termination.Stopped; break; }
            iteration++;

            double decrease = 0, gain = 0, distance = 0;
            bool accepted = false;

            // A failed solve counts as a rejected step and only raises the damping.
            if (solver.Solve(diagonal, damping, g, active, step))
            {
                // Map the scaled step back to parameters and clamp at the bound
                for (int i = 0; i < p; i++) { delta[i] = scale[i] * step[i]; trial[i] = cur[i] + delta[i]; }
                bool clamped = Project(trial, lower, upper);
                // Clamping changed the step, so delta and the scaled step are recomputed from the
                // projected point.
                if (clamped) for (int i = 0; i < p; i++) { delta[i] = trial[i] - cur[i]; step[i] = delta[i] / scale[i]; }
                distance = Norm(delta);
                // A vanishing step shows convergence
                double atol = o.ParameterTolerance;
                // Relative step test: with tolerance 1e-8 and a current norm of 1, a step shorter
                // than about 1e-8 stops the loop. Progress is reported once here, not at the
                // bottom.
                if (distance <= atol * (Norm(cur) + atol))
                { termination = Termination.Converged;
                  progress?.Invoke(new IterationSummary(iteration, cost, 0, gradient, distance, 0, damping, false));
                  break; }

                double bx = 0, quad = 0, predicted;
                // A clamped step gets its predicted decrease from the model -g·s - q/2, with q the
                // solver's quadratic term; backtracking reuses bx and quad.
                if (clamped) { bx = -MathX.Dot(g, step); quad = solver.Quadratic(step); predicted = bx - 0.5 * quad; }
                else
                {
                    predicted = 0;
                    // For an unclamped step the predicted decrease is ½ sᵀ(μ D s − g), with μ the
                    // damping and D the clamped diagonal.
                    for (int i = 0; i < p; i++) predicted += step[i] * (damping * diagonal[i] * step[i] - g[i]);
                    predicted *= 0.5;
                }

                double fTrial = TrialCost(trial, loss);
                evaluations++;
                // A NaN trial cost or a non-positive prediction rejects the step. Otherwise the
                // evaluator's quality ratio must exceed MinRelativeDecrease.
                if (!double.IsNaN(fTrial) && predicted > 0) { gain = evaluator.StepQuality(fTrial, predicted); accepted = gain > o.MinRelativeDecrease; }

                // An unprojected step accepts on the ratio; a clamped one
                // bisects back along the projected step.
                double alpha = 1;
                // Alpha halves to 0.5, 0.25, 0.125 and 0.0625, after which the test fails, so this
                // costs at most four extra evaluations.
                while (!accepted && clamped && alpha > 0.5 / 8)
                {
                    alpha /= 2;
                    for (int i = 0; i < p; i++) trial[i] = cur[i] + alpha * delta[i];
                    Project(trial, lower, upper);
                    fTrial = TrialCost(trial, loss); evaluations++;
                    // Along the shortened step, the linear term scales by alpha and the quadratic
                    // term by alpha squared.
                    predicted = alpha * bx - 0.5 * alpha * alpha * quad;
                    if (!double.IsNaN(fTrial) && predicted > 0) { gain = evaluator.StepQuality(fTrial, predicted); accepted = gain > o.MinRelativeDecrease; }
                }

                if (accepted)
                {
                    // A backtracked point lies short of delta, so the step and its length are
                    // remeasured for reporting.
                    if (alpha < 1) { for (int i = 0; i < p; i++) delta[i] = trial[i] - cur[i]; distance = Norm(delta); }
                    evaluator.StepAccepted(fTrial, predicted);
                    decrease = cost - fTrial;
                    // Swapping avoids a copy; the old point's array becomes scratch for the next
                    // trial.
                    Swap(ref cur, ref trial);
                    cost = fTrial;
                    double wd = 2 * gain - 1;
                    // Damping shrinks after a good ratio and grows after a poor one. Gain 1 gives
                    // wd = 1 and factor 1/3; gain 0.5 gives factor 1; gain near 0 gives wd ≈ −1
                    // and factor ≈ 2.
                    damping *= Math.Max(1.0 / 3.0, 1 - wd * wd * wd);
                    rise = 2;
                    // Recomputes the derivatives at the accepted point; the returned cost is
                    // ignored because fTrial already holds it.
                    Differentiate(cur, loss); evaluations++;
                    Accept(scale, g, diagonal, solver, parallel);
                    Activate(cur, g, lower, upper, active);
                    gradient = GradientNorm(cur, g, scale, lower, upper);
                    // Converges when the cost change is within FunctionTolerance times the new
                    // cost, or the projected gradient is small.
                    if (Math.Abs(decrease) <= o.FunctionTolerance * cost || gradient <= o.GradientTolerance)
                      { termination = Termination.Converged; }
                }
            }

            // Consecutive rejections multiply the damping by 2, 4, 8 and so on, so 1e-4 becomes
            // 6.4e-3 after three; rise resets to 2 on acceptance.
            if (!accepted) { damping *= rise; rise *= 2; if (damping > MaxDamping) termination = Termination.Failure; }
            // Reported for every iteration, with zeros for the quantities a rejected step never
            // measured.
            progress?.Invoke(new IterationSummary(iteration, cost, decrease, gradient, distance, gain, damping, accepted));
        }
        // Whichever array cur now spans holds the final point.
        cur.CopyTo(x);
        return new FitOutcome(termination, iteration, evaluations, initial, cost);
    }
    private static void Check(ReadOnlySpan<double> x, Bounds? bounds, int p)
    {
        if (x.Length != p) throw new ArgumentException("The start differs from the parameters.");
        if (bounds is not null && bounds.Count != p) throw new ArgumentException("The bounds differ from the parameters.");
    }
    /// <summary>
    /// Arrays only grow and are kept between runs, so calls on one instance share them and must not
    /// overlap. The parameter-sized set is reallocated together whenever _x is too short.
    /// </summary>
    private void Reserve(int p, int n)
    {
        if (_x.Length < p)
        {
            _x = new double[p]; _trial = new double[p]; _scale = new double[p]; _g = new double[p];
            _d = new double[p]; _step = new double[p]; _delta = new double[p];
            _active = new bool[p]; _gradient = new double[p]; _curvature = new double[p * p];
        }
        if (_r.Length < n) { _r = new double[n]; _rTrial = new double[n]; _w = new double[n]; }
        if (_jacobian.Length < p * n) _jacobian = new double[p * n];
    }
    /// <summary>Differentiate at `x`, leaving the derivatives at `x` in the work buffers</summary>
    private double Differentiate(ReadOnlySpan<double> x, ILoss? loss)
    {
        int p = x.Length;
        // A reduced function returns its cost and fills the gradient and a p by p curvature in one
        // call.
        if (_reduced is not null)
            return _reduced.Evaluate(x, _gradient.AsSpan(0, p), _curvature.AsSpan(0, p * p).AsSpan2D(p, p));
        int n = _residual!.Residuals;
        var r = _r.AsSpan(0, n);
        var j = _jacobian.AsSpan(0, p * n).AsSpan2D(p, n);
        // Weighted functions also fill the weight buffer that Scaling and Accept read.
        if (_weighted is not null) _weighted.Evaluate(x, r, j, _w.AsSpan(0, n));
        else _residual.Evaluate(x, r, j);
        double cost = Cost(r, loss);
        // The robust correction rewrites r and J in place, and is skipped when the cost is NaN.
        if (!double.IsNaN(cost)) Correct(loss, r, j);
        return cost;
    }
    /// <summary>Total cost at a trial point</summary>
    private double TrialCost(ReadOnlySpan<double> x, ILoss? loss)
    {
        if (_reduced is not null) return _reduced.Evaluate(x);
        // Trial residuals go to their own buffer, leaving _r and the Jacobian from the last
        // Differentiate untouched; no Jacobian is requested.
        var r = _rTrial.AsSpan(0, _residual!.Residuals);
        _residual.Evaluate(x, r);
        return Cost(r, loss);
    }
    private static bool Project(Span<double> x, ReadOnlySpan<double> lower, ReadOnlySpan<double> upper)
    {
        if (lower.IsEmpty) return false;
        bool clamped = false;
        for (int i = 0; i < x.Length; i++)
        {
            // Math.Clamp throws when a lower bound exceeds its upper bound.
            double v = Math.Clamp(x[i], lower[i], upper[i]);
            if (v != x[i]) { x[i] = v; clamped = true; }
        }
        return clamped;
    }
    private static void Activate(ReadOnlySpan<double> x, ReadOnlySpan<double> g, ReadOnlySpan<double> lower, ReadOnlySpan<double> upper, Span<bool> active)
    {
        if (lower.IsEmpty) return;
        // A parameter is active when it sits on a bound and descent would push past it: at the
        // lower bound with a positive gradient, or at the upper bound with a negative one.
        for (int i = 0; i < x.Length; i++) active[i] = x[i] <= lower[i] && g[i] > 0 || x[i] >= upper[i] && g[i] < 0;
    }
    private static double GradientNorm(ReadOnlySpan<double> x, ReadOnlySpan<double> g, ReadOnlySpan<double> scale, ReadOnlySpan<double> lower, ReadOnlySpan<double> upper)
    {
        double m = 0;
        for (int i = 0; i < x.Length; i++)
        {
            // g holds the scaled gradient, so dividing by scale restores the raw gradient.
            double d = g[i] / scale[i];
            // Projected gradient: at lower bound 0 with gradient 3, x − clamp(−3, 0, hi) = 0, so a
            // blocked component adds nothing. The result is the largest absolute component.
            double kkt = lower.IsEmpty ? d : x[i] - Math.Clamp(x[i] - d, lower[i], upper[i]);
            m = Math.Max(m, Math.Abs(kkt));
        }
        return m;
    }
    private void Accept(ReadOnlySpan<double> scale, Span<double> g, Span<double> d, IStepSolver solver, ParallelOptions? parallel)
    {
        int p = scale.Length;
        if (_reduced is not null)
        {
            var lg = _gradient.AsSpan(0, p);
            var h = _curvature.AsSpan(0, p * p).AsSpan2D(p, p);
            for (int i = 0; i < p; i++)
            {
                // Scaling the gradient by S, and the curvature by S on both sides, expresses them
                // in the scaled variables the solver steps in.
                g[i] = scale[i] * lg[i];
                for (int k = 0; k < p; k++) h[i, k] *= scale[i] * scale[k];
                d[i] = Math.Clamp(h[i, i], MinDiagonal, MaxDiagonal);
            }
            // The normal solver factors the scaled curvature directly, which is why the reduced
            // path accepts no other method.
            _normal.Prepare(h);
            return;
        }
        int n = _residual!.Residuals;
        var jacobian = _jacobian.AsSpan(0, p * n).AsSpan2D(p, n);
        var r = _r.AsSpan(0, n);
        Span<double> w = _weighted is null ? default : _w.AsSpan(0, n);
        g.Clear(); d.Clear();
        for (int k = 0; k < n; k++)
        {
            // Column k holds residual k's derivatives. It is scaled in place, so Scaling must have
            // read it first.
            var row = jacobian.Col(k);
            double wk = w.IsEmpty ? 1 : w[k];
            // g adds the residual times the scaled derivative; d adds the weighted squared
            // derivative, which is the diagonal of the scaled weighted normal matrix.
            for (int i = 0; i < p; i++) { row[i] *= scale[i]; g[i] += r[k] * row[i]; d[i] += wk * row[i] * row[i]; }
        }
        for (int i = 0; i < p; i++) d[i] = Math.Clamp(d[i], MinDiagonal, MaxDiagonal);
        solver.Prepare(jacobian, w, r, parallel);
    }
    private void Scaling(bool jacobi, Span<double> scale)
    {
        scale.Fill(1);
        if (!jacobi) return;
        int p = scale.Length;
        if (_reduced is not null)
        {
            var h = _curvature.AsSpan(0, p * p).AsSpan2D(p, p);
            // Same rule as for residuals, with the curvature diagonal standing in for the squared
            // column norm.
            for (int i = 0; i < p; i++) scale[i] = 1 / (1 + Math.Sqrt(h[i, i]));
            return;
        }
        int n = _residual!.Residuals;
        var jacobian = _jacobian.AsSpan(0, p * n).AsSpan2D(p, n);
        Span<double> w = _weighted is null ? default : _w.AsSpan(0, n);
        for (int i = 0; i < p; i++)
        {
            double d = 0;
            // Weighted squared norm of parameter i's derivatives over all residuals; without
            // weights, each weight is 1.
            for (int j = 0; j < n; j++) d += (w.IsEmpty ? 1 : w[j]) * jacobian[i, j] * jacobian[i, j];
            scale[i] = 1 / (1 + Math.Sqrt(d));
        }
    }
    /// <summary>Total cost from the residuals</summary>
    private static double Cost(ReadOnlySpan<double> r, ILoss? loss)
    {
        // Without a loss the cost is half the squared residual norm; with one, half the sum of the
        // loss at each squared residual.
        if (loss is null) return 0.5 * MathX.Dot(r, r);
        double c = 0;
        foreach (var v in r) c += loss.Evaluate(v * v).Value;
        return 0.5 * c;
    }
    /// <summary>Turns linear residuals and Jacobian into those of the loss</summary>
    internal static void Correct(ILoss? loss, Span<double> r, Span2D<double> j)
    {
        if (loss is null) return;
        for (int k = 0; k < r.Length; k++)
        {
            // Loss derivatives are taken at the squared residual z, not at the residual itself.
            double rho = r[k], z = rho * rho;
            var (_, d1, d2) = loss.Evaluate(z);
            // Outside the second-order case, both the residual and its derivatives scale by the
            // square root of the first derivative.
            double a1 = Math.Sqrt(d1), left = a1, right = a1;
            if (z > 0 && d2 > 0 && d1 > 0)
            {
                // Worked case: z = 1, d1 = 1 and d2 = 1.5 give m = 1 − sqrt(4) = −1, so the
                // derivatives are doubled and the residual is halved.
                double m = 1 - Math.Sqrt(1 + 2 * z * d2 / d1);
                right = a1 * (1 - m);
                left = a1 / (1 - m);
            }
            r[k] = rho * left;
            var col = j.Col(k);
            for (int i = 0; i < col.Length; i++) col[i] *= right;
        }
    }
    private static double Norm(ReadOnlySpan<double> x) => Math.Sqrt(MathX.Dot(x, x));
    /// <summary>
    /// Only the span values are exchanged; the arrays behind them are not copied.
    /// </summary>
    private static void Swap(ref Span<double> a, ref Span<double> b) { var t = a; a = b; b = t; }
}
