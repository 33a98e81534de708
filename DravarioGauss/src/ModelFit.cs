using System.Diagnostics.CodeAnalysis;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// The fit that carries its own answer: the least-squares and Poisson fits, with the minimizer and
/// its work arrays reused and the covariance read off the information the deviance accumulated.
/// One instance fits any number of times; the run fills the span it is handed.
/// </summary>
public sealed class ModelFit
{
    /// <summary>
    /// The minimizer and the work arrays below live across fits, so a second fit of the same size
    /// allocates nothing.
    /// </summary>
    private readonly LevenbergMarquardt _minimizer = new();
    private NormalDeviance? _normal;
    private PoissonDeviance? _poisson;
    private MultinomialDeviance? _multinomial;
    private VariableProjection? _projection;
    /// <summary>
    /// Holds q*q doubles for the Fisher information of the last fit; GetCovariance reads it back,
    /// so nothing may overwrite it between a fit and that call.
    /// </summary>
    private double[] _information = [];
    private double[] _r = [];
    private bool[] _held = [];
    /// <summary>
    /// The size of the covariance the last fit can give, or 0 when it gave none; GetCovariance keys
    /// on it.
    /// </summary>
    private int _last;

    /// <summary>
    /// Least squares against observed values with Gaussian sigmas; without them the residuals
    /// are raw and the errors scale by s.
    /// </summary>
    public static ModelFitResult LeastSquares(
        IModel model,
        ReadOnlySpan<double> y,
        Span<double> p,
        Span<double> errors,
        ReadOnlySpan<double> sigma = default,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default) =>
        new ModelFit().RunLeastSquares(model, y, p, errors, sigma, bounds, options, ct);

    /// <summary>
    /// The same, replaying a prepared deviance.
    /// </summary>
    public ModelFitResult RunLeastSquares(
        IModel model,
        ReadOnlySpan<double> y,
        Span<double> p,
        Span<double> errors,
        ReadOnlySpan<double> sigma = default,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
    {
        // The first fit builds the deviance; later fits reset it in place and reuse its buffers.
        if (_normal == null) _normal = new(model, y, sigma);
        else _normal.Reset(model, y, sigma);
        return Run(_normal, p, errors, bounds, options, ct);
    }

    /// <summary>
    /// The Poisson likelihood fit.
    /// </summary>
    public static ModelFitResult Poisson(
        IModel model,
        ReadOnlySpan<int> counts,
        Span<double> p,
        Span<double> errors,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default) =>
        new ModelFit().RunPoisson(model, counts, p, errors, bounds, options, ct);

    /// <summary>
    /// The same, replaying a prepared deviance.
    /// </summary>
    public ModelFitResult RunPoisson(
        IModel model,
        ReadOnlySpan<int> counts,
        Span<double> p,
        Span<double> errors,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
    {
        if (_poisson == null) _poisson = new(model, counts);
        else _poisson.Reset(model, counts);
        return Run(_poisson, p, errors, bounds, options, ct);
    }

    /// <summary>
    /// The Poisson likelihood fit of a model that separates: the counts are fitted in theta
    /// alone, the amplitudes solved at each theta and filled in afterwards.
    /// <para>
    /// The errors too: the projected Fisher's information of theta in the counts with the
    /// amplitudes optimized, inverted. A parameter flagged in <paramref name="floored"/> that ends
    /// at its lower bound is held out of the errors.
    /// </para>
    /// </summary>
    public static ModelFitResult Poisson(
        ISeparableModel model,
        ReadOnlySpan<int> counts,
        Span<double> theta,
        Span<double> amplitudes,
        Span<double> errors,
        Bounds? bounds = null,
        ReadOnlySpan<bool> floored = default,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default,
        ReadOnlySpan<double> offset = default,
        Bounds? amplitudeBounds = null) =>
        new ModelFit().RunPoisson(model, counts, theta, amplitudes, errors, bounds, floored,
            options, ct, offset, amplitudeBounds);

    /// <summary>
    /// The same, replaying a prepared projection.
    /// </summary>
    public ModelFitResult RunPoisson(
        ISeparableModel model,
        ReadOnlySpan<int> counts,
        Span<double> theta,
        Span<double> amplitudes,
        Span<double> errors,
        Bounds? bounds = null,
        ReadOnlySpan<bool> floored = default,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default,
        ReadOnlySpan<double> offset = default,
        Bounds? amplitudeBounds = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The errors cover amplitudes then theta, amplitudes first: with 2 shapes and 3
        // parameters, q is 5 and theta's error j lands at errors[2 + j].
        int shapes = model.Shapes, p = model.Parameters, q = shapes + p;
        if (theta.Length != p)
            throw new ArgumentException($"{theta.Length} values for {p} parameters", nameof(theta));
        if (amplitudes.Length != shapes)
            throw new ArgumentException($"{amplitudes.Length} amplitudes for {shapes} shapes", nameof(amplitudes));
        if (errors.Length != q)
            throw new ArgumentException($"{errors.Length} errors for {shapes} amplitudes and {p} parameters", nameof(errors));
        if (!floored.IsEmpty && floored.Length != p)
            throw new ArgumentException($"{floored.Length} flags for {p} parameters", nameof(floored));
        Prepare(q, p, bounds, options);
        if (_projection == null) _projection = new(model, counts, offset, amplitudeBounds);
        else _projection.Reset(model, counts, offset, amplitudeBounds);
        // Only grown, never shrunk, so a smaller model after a larger one reuses the longer array.
        Buffers.Grow(ref _r, model.Bins);
        var held = _held.AsSpan(0, q);
        held.Clear();
        int freeCount = q;
        // Amplitudes are never held here; only theta's entries, offset by the shape count, can be.
        for (int j = 0; bounds != null && j < p; j++)
        {
            held[shapes + j] = bounds.IsHeld(j);
            if (held[shapes + j]) freeCount--;
        }
        // Cleared before the run, so a cancelled or failed fit leaves GetCovariance returning NaN
        // rather than an earlier fit's covariance.
        _last = 0;
        var outcome = _minimizer.Run(_projection, theta, bounds, options, ct);
        // Evaluating at the final theta again makes the projection's amplitudes, copied next, the
        // ones solved for this theta and not for the minimizer's last trial step.
        _projection.Evaluate(theta, _r.AsSpan(0, model.Bins));
        _projection.Amplitudes.CopyTo(amplitudes);
        // Degrees of freedom are bins less free parameters; the amplitudes stay counted in
        // freeCount because they are fitted too.
        int degreesOfFreedom = model.Bins - freeCount;
        // With no degree of freedom left, the deviance per degree is NaN rather than a division by
        // zero or a negative count.
        double perDegree = degreesOfFreedom > 0 ? 2 * outcome.FinalCost / degreesOfFreedom : double.NaN;
        int rank = 0;
        if (outcome.Termination == Termination.Failure || !_projection.Solved)
            errors.Fill(double.NaN);
        else
        {
            // Exact equality holds because the minimizer clamps to the bound itself; a flagged
            // parameter resting there has no two-sided error and is taken out of the inversion.
            for (int j = 0; bounds != null && j < floored.Length; j++)
                held[shapes + j] |= floored[j] && theta[j] == bounds.Lower[j];
            var fisher = _information.AsSpan(0, q * q).AsSpan2D(q, q);
            _projection.Fisher(fisher);
            rank = Covariance.ErrorsFromInformation(fisher, held, errors);
            // Set only when the errors were computed, so the covariance is available exactly when
            // they are finite.
            _last = q;
        }
        return new(outcome, degreesOfFreedom, perDegree, rank);
    }

    /// <summary>
    /// The multinomial fit: the shapes' masses sum to one, the last count free for the mass the
    /// shapes leave out.
    /// </summary>
    public static ModelFitResult Multinomial(
        IModel model,
        ReadOnlySpan<int> counts,
        Span<double> p,
        Span<double> errors,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default) =>
        new ModelFit().RunMultinomial(model, counts, p, errors, bounds, options, ct);

    /// <summary>
    /// The same, replaying a prepared deviance.
    /// </summary>
    public ModelFitResult RunMultinomial(
        IModel model,
        ReadOnlySpan<int> counts,
        Span<double> p,
        Span<double> errors,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
    {
        if (_multinomial == null) _multinomial = new(model, counts);
        else _multinomial.Reset(model, counts);
        return Run(_multinomial, p, errors, bounds, options, ct);
    }

    /// <summary>
    /// Any deviance, any objective that is half its sum of squares.
    /// </summary>
    public static ModelFitResult Fit(
        IDeviance deviance,
        Span<double> p,
        Span<double> errors,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default) =>
        new ModelFit().Run(deviance, p, errors, bounds, options, ct);

    /// <summary>
    /// Replays a prepared deviance, writing the parameters into <paramref name="p"/> and the one-sigma
    /// errors into <paramref name="errors"/>.
    /// </summary>
    public ModelFitResult Run(
        IDeviance deviance,
        Span<double> p,
        Span<double> errors,
        Bounds? bounds = null,
        LevenbergMarquardtOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(deviance);
        int n = deviance.Parameters;
        if (p.Length != n)
            throw new ArgumentException($"{p.Length} values for {n} parameters", nameof(p));
        if (errors.Length != n)
            throw new ArgumentException($"{errors.Length} errors for {n} parameters", nameof(errors));
        // Checks the bounds and the loss and grows the work arrays before anything is touched.
        Prepare(n, n, bounds, options);
        var held = _held.AsSpan(0, n);
        held.Clear();
        int freeCount = n;
        for (int j = 0; bounds != null && j < n; j++)
        {
            held[j] = bounds.IsHeld(j);
            if (held[j]) freeCount--;
        }

        _last = 0;
        var outcome = _minimizer.Run(deviance, p, bounds, options, ct);
        // Observations less free parameters; held parameters do not use up a degree of freedom.
        int degreesOfFreedom = deviance.Observations - freeCount;
        double perDegree = degreesOfFreedom > 0 ? 2 * outcome.FinalCost / degreesOfFreedom : double.NaN;
        int rank = 0;
        if (outcome.Termination == Termination.Failure)
            errors.Fill(double.NaN);
        else
        {
            var fisher = _information.AsSpan(0, n * n).AsSpan2D(n, n);
            deviance.Fisher(p, fisher);
            rank = Covariance.ErrorsFromInformation(fisher, held, errors);
            // With estimated dispersion the stored information lacks the spread factor, so no
            // covariance is offered.
            _last = deviance.KnownDispersion ? n : 0;
            if (!deviance.KnownDispersion)
            {

                // What the data's spread makes of the information; a weighted version leaves it alone.
                double s = Math.Sqrt(perDegree);
                // Held parameters are skipped so their error stays as ErrorsFromInformation left
                // it. Example: perDegree 4 gives s = 2 and doubles every free error.
                for (int j = 0; j < n; j++)
                    if (held.IsEmpty || !held[j]) errors[j] *= s;
            }
        }
        return new(outcome, degreesOfFreedom, perDegree, rank);
    }

    /// <summary>
    /// The covariance of the last fit, read off the deviance's Fisher accumulation; all NaN when the
    /// last fit failed or estimated its spread. <paramref name="covariance"/> is that fit's size, square.
    /// </summary>
    public int GetCovariance(Span2D<double> covariance)
    {
        int n = covariance.Rows;
        if (covariance.Cols != n)
            throw new ArgumentException(
                "Shapes differ.", nameof(covariance));
        if (_last == 0)
        {
            for (int col = 0; col < n; col++)
                for (int row = 0; row < n; row++) covariance[row, col] = double.NaN;
            return 0;
        }
        if (n != _last)
            throw new ArgumentException
                ($"a {n}-square for {_last} parameters", nameof(covariance));
        return Covariance.FromInformation(
            _information.AsSpan(0, n * n).AsSpan2D(n, n), _held.AsSpan(0, n), covariance);
    }

    private void Prepare(int q, int p, Bounds? bounds, LevenbergMarquardtOptions? options)
    {
        if (bounds != null && bounds.Count != p)
            throw new ArgumentException
                ($"a box of {bounds.Count} for {p} parameters", nameof(bounds));
        // A robust loss reshapes the residuals, so twice the final cost would no longer be the
        // deviance and the information-based errors would not apply.
        if (options?.Loss != null)
            throw new ArgumentException
                ("a loss changes the statistic; D and the errors assume none", nameof(options));
        // Both arrays grow together, so _information always has room for _held.Length squared.
        if (_held.Length < q)
        {
            _held = new bool[q];
            _information = new double[q * q];
        }
    }
}
