using System.Diagnostics.CodeAnalysis;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// The Poisson likelihood: each bin's count a Poisson draw of the model's expectation there, its residual the signed
/// root of the bin's deviance, <c>sign(g − n)·sqrt(2(g − n + n ln(n/g)))</c>, so that half the sum of squares is half
/// the deviance.
/// </summary>
public sealed class PoissonDeviance : IDeviance
{
    private int[] _counts = [];
    private double[] _g = [];
    private double[] _dg = [];

    /// <summary>
    /// Works <paramref name="counts"/> as the model's bins for every <c>Evaluate</c>.
    /// </summary>
    public PoissonDeviance(IModel model, ReadOnlySpan<int> counts) =>
        Reset(model, counts);

    /// <summary>
    /// Points the deviance at other counts, reusing its holders; throws if the counts don't conform.
    /// </summary>
    [MemberNotNull(nameof(Model))]
    public void Reset(IModel model, ReadOnlySpan<int> counts)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (counts.Length != model.Bins)
            throw new ArgumentException("Counts differ from the model's bins.");
        foreach (int c in counts)
            if (c < 0) throw new ArgumentException("A count is negative.");
        if (_counts.Length < model.Bins)
        {
            _counts = new int[model.Bins];
            _g = new double[model.Bins];
        }
        if (_dg.Length < model.Parameters * model.Bins)
            _dg = new double[model.Parameters * model.Bins];
        Model = model;
        counts.CopyTo(_counts);
    }

    /// <summary>The counted model.</summary>
    public IModel Model { get; private set; }

    /// <inheritdoc/>
    public int Parameters => Model.Parameters;

    /// <inheritdoc/>
    public int Residuals => Model.Bins;

    /// <inheritdoc/>
    public int Observations => Model.Bins;

    /// <inheritdoc/>
    public bool KnownDispersion => true;

    /// <summary>
    /// The deviance residual of <paramref name="count"/> against the expectation <paramref name="g"/>, and its slope
    /// dr/dg; NaN where a count meets no positive expectation.
    /// </summary>
    public static (double Residual, double Slope) Residual(int count, double g)
    {
        if (count == 0)
        {
            // r = sqrt(2g), its slope 1/r; an empty bin at g = 0 has neither residual nor weight.
            if (!(g > 0)) return g == 0 ? (0, 0) : (double.NaN, double.NaN);
            double r0 = Math.Sqrt(2 * g);
            return (r0, 1 / r0);
        }
        if (!(g > 0) || double.IsInfinity(g)) return (double.NaN, double.NaN);
        double n = count, x = (g - n) / n;
        // h = x − ln(1 + x), by its series where the two nearly cancel.
        double h = Math.Abs(x) < 1e-3
            ? x * x * (0.5 - x * (1.0 / 3 - x * (0.25 - x * 0.2)))
            : x - Math.Log(g / n);
        double root = Math.Sqrt(2 * n * Math.Max(0, h));
        if (root == 0) return (0, 1 / Math.Sqrt(n));
        // dr/dg = (g − n)/(g r), the same sign on both sides of g = n.
        return (x < 0 ? -root : root, n * Math.Abs(x) / (g * root));
    }

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r)
    {
        if (r.Length != Residuals) throw new ArgumentException("Shapes differ.");
        var g = _g.AsSpan(0, r.Length);
        Model.Evaluate(x, g);
        for (int i = 0; i < r.Length; i++) r[i] = Residual(_counts[i], g[i]).Residual;
    }

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j)
    {
        int parameters = Parameters, residuals = Residuals;
        if (r.Length != residuals || j.Rows != parameters || j.Cols != residuals)
            throw new ArgumentException("Shapes differ.");
        var g = _g.AsSpan(0, residuals);
        Model.Evaluate(x, g, j);
        for (int i = 0; i < residuals; i++)
        {
            var (residual, slope) = Residual(_counts[i], g[i]);
            r[i] = residual;
            // The chain rule: each derivative of g scaled by dr/dg.
            var d = j.Col(i);
            for (int k = 0; k < parameters; k++) d[k] *= slope;
        }
    }

    /// <inheritdoc/>
    public void Fisher(ReadOnlySpan<double> x, Span2D<double> information)
    {
        int parameters = Parameters, bins = Residuals;
        if (x.Length != parameters || information.Rows != parameters || information.Cols != parameters)
            throw new ArgumentException("Shapes differ.");
        var g = _g.AsSpan(0, bins);
        var dg = _dg.AsSpan(0, parameters * bins).AsSpan2D(parameters, bins);
        Model.Evaluate(x, g, dg);
        FisherKernel.Sum(dg, g, information);
    }
}
