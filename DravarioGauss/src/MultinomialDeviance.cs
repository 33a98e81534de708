using System.Diagnostics.CodeAnalysis;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// The multinomial likelihood: the shapes split one total among their bins, the counts being a
/// multinomial draw of it. The shapes' masses sum to one; the counts' last is the mass the
/// shapes leave out and free.
/// <para>
/// The residual of a counted bin is the Poisson one; the last residual,
/// <c>sqrt(2 max(0, total - mass))</c>, carries the mass the counted bins leave out.
/// The observations are the bins less one.
/// </para>
/// </summary>
public sealed class MultinomialDeviance : IDeviance
{
    /// <summary>
    /// Only the nonzero bins are stored, packed: _bins[j] is the model bin of the j-th counted
    /// residual.
    /// </summary>
    private int[] _bins = [];
    private int[] _counts = [];
    private double[] _g = [];
    private double[] _dg = [];
    private double[] _sum = [];
    private int _counted;

    /// <summary>
    /// Works <paramref name="counts"/> as the model's bins for every <c>Evaluate</c>.
    /// </summary>
    public MultinomialDeviance(IModel model, ReadOnlySpan<int> counts) =>
        Reset(model, counts);

    /// <summary>
    /// Points the deviance at other counts, reusing its holders; throws if the counts don't
    /// conform or none is nonzero.
    /// </summary>
    [MemberNotNull(nameof(Model))]
    public void Reset(IModel model, ReadOnlySpan<int> counts)
    {
        if (counts.Length != model.Bins)
            throw new ArgumentException("Counts differ from the model's bins.");
        int nonzero = 0;
        double total = 0;
        foreach (int c in counts)
        {
            if (c < 0) throw new ArgumentException("A count is negative.");
            if (c > 0) nonzero++;
            total += c;
        }
        // An all-zero histogram has no total to split and leaves nothing to fit.
        if (nonzero == 0) throw new ArgumentException("No count at all.");
        if (_bins.Length < model.Bins)
        {
            _bins = new int[model.Bins];
            _counts = new int[model.Bins];
            _g = new double[model.Bins];
        }
        if (_dg.Length < model.Parameters * model.Bins)
            _dg = new double[model.Parameters * model.Bins];
        if (_sum.Length < model.Parameters)
            _sum = new double[model.Parameters];
        Model = model;
        Total = total;
        _counted = nonzero;
        // Keeps the nonzero counts in bin order; zero bins drop out because their only
        // contribution, the model mass, is gathered by the last residual.
        for (int i = 0, j = 0; i < counts.Length; i++)
            if (counts[i] > 0)
            { _bins[j] = i; _counts[j] = counts[i]; j++; }
    }

    /// <summary>The counted model.</summary>
    public IModel Model { get; private set; }

    /// <summary>The total count.</summary>
    public double Total { get; private set; }

    /// <inheritdoc/>
    public int Parameters => Model.Parameters;

    /// <inheritdoc/>
    public int Residuals => _counted + 1;

    /// <summary>
    /// The bins' indices, in the order their residuals stand.
    /// </summary>
    public ReadOnlySpan<int> Bins => _bins.AsSpan(0, _counted);

    /// <inheritdoc/>
    public int Observations => Model.Bins - 1;

    /// <inheritdoc/>
    public bool KnownDispersion => true;

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r)
    {
        if (r.Length != Residuals) throw new ArgumentException("Shapes differ.");
        var g = _g.AsSpan(0, _counted);
        Model.Evaluate(x, Bins, g);
        double mass = 0;
        for (int i = 0; i < g.Length; i++)
        {
            mass += g[i];
            r[i] = PoissonDeviance.Residual(_counts[i], g[i]).Residual;
        }
        // The extra residual carries the total less the mass of the counted bins; Rest clamps it
        // at zero so a mass past the total cannot take a root of a negative.
        r[^1] = Rest(mass);
    }

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j)
    {
        int parameters = Parameters, residuals = Residuals, counted = _counted;
        if (r.Length != residuals || j.Rows != parameters || j.Cols != residuals)
            throw new ArgumentException("Shapes differ.");
        var g = _g.AsSpan(0, counted);
        var dg = _dg.AsSpan().AsSpan2D(parameters, counted);
        Model.Evaluate(x, Bins, g, dg);
        // The last column collects the sum of the mass derivatives of the counted bins, then
        // becomes the derivative of sqrt(2(Total - mass)), which is -sum/rest.
        var column = j.Col(counted);
        column.Clear();
        double mass = 0;
        for (int i = 0; i < counted; i++)
        {
            mass += g[i];
            var (residual, marginal) = PoissonDeviance.Residual(_counts[i], g[i]);
            r[i] = residual;
            var d = j.Col(i);
            var h = dg.Col(i);
            for (int k = 0; k < parameters; k++) { d[k] = marginal * h[k]; column[k] += h[k]; }
        }
        double rest = Rest(mass);
        r[^1] = rest;
        // At rest 0 the root has no finite slope, so the column is zeroed instead of being divided
        // by zero.
        double scale = rest > 0 ? -1 / rest : 0;
        for (int k = 0; k < parameters; k++) column[k] *= scale;
    }

    /// <inheritdoc/>
    public void Fisher(ReadOnlySpan<double> x, Span2D<double> information)
    {
        int parameters = Parameters, counted = _counted;
        if (x.Length != parameters || information.Rows != parameters || information.Cols != parameters)
            throw new ArgumentException("Shapes differ.");
        var g = _g.AsSpan(0, counted);
        var dg = _dg.AsSpan().AsSpan2D(parameters, counted);
        Model.Evaluate(x, Bins, g, dg);
        var total = _sum.AsSpan(0, parameters);
        total.Clear();
        information.Clear();
        double mass = 0;
        for (int i = 0; i < counted; i++)
        {
            var d = dg.Col(i);
            for (int k = 0; k < parameters; k++) total[k] += d[k];
            mass += g[i];
            FisherKernel.Bin(d, g[i], information);
        }
        // The uncounted mass enters as one more bin, with the summed derivatives as its gradient
        // and Total - mass as its expected value.
        FisherKernel.Bin(total, Total - mass, information);
        // Only one triangle is accumulated by the kernel; Mirror copies it across so the matrix is
        // whole.
        FisherKernel.Mirror(information);
    }

    private double Rest(double mass) => Math.Sqrt(2 * Math.Max(0, Total - mass));
}
