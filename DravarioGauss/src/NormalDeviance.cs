/*
 * Supplies Gaussian residuals, their Jacobian and the Fisher information of a model against
 * observed values, dividing each bin by its sigma when sigmas are given and leaving residuals raw
 * otherwise. The constructor calls Reset, which checks and copies the data into buffers that are
 * reused across fits. Both Evaluate overloads and Fisher read that copied state, and
 * KnownDispersion records whether sigmas were supplied.
 */
using System.Diagnostics.CodeAnalysis;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// The normal likelihood: the model against observed values, each residual <c>(model(x_i) - y_i)/sigma_i</c>,
/// Gaussian sigmas the errors the bins were measured with; without them the
/// residuals are raw and the spread is estimated from the fit.
/// </summary>
public sealed class NormalDeviance : IDeviance
{
    private double[] _y = [];
    private double[] _sigma = [];
    private double[] _g = [];
    /// <summary>
    /// Scratch for Fisher: model values it discards, and derivatives laid out as parameters by
    /// bins.
    /// </summary>
    private double[] _dg = [];

    /// <summary>
    /// Works the model against <paramref name="y"/> for every <c>Evaluate</c>.
    /// </summary>
    public NormalDeviance(IModel model, ReadOnlySpan<double> y, ReadOnlySpan<double> sigma = default) =>
        Reset(model, y, sigma);

    /// <summary>
    /// Points the deviance at other values, reusing its holders; throws if they don't conform.
    /// </summary>
    [MemberNotNull(nameof(Model))]
    public void Reset(IModel model, ReadOnlySpan<double> y, ReadOnlySpan<double> sigma = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        int n = model.Bins;
        if (y.Length != n)
            throw new ArgumentException($"{y.Length} values for {n} bins", nameof(y));
        foreach (double v in y)
            if (!double.IsFinite(v))
                throw new ArgumentException($"a value is {v}", nameof(y));
        if (!sigma.IsEmpty && sigma.Length != n)
            throw new ArgumentException($"{sigma.Length} sigmas for {n} bins", nameof(sigma));
        // The check !(d > 0) also rejects NaN; an empty sigma skips the loop entirely.
        foreach (double d in sigma)
            if (!(d > 0) || !double.IsFinite(d))
                throw new ArgumentException($"a sigma is {d}, not finite and positive", nameof(sigma));
        // Buffers only grow, so after a larger fit they may be longer than n; every read is
        // limited to the current bin count.
        if (_y.Length < n)
        {
            _y = new double[n];
            _sigma = new double[n];
            _g = new double[n];
        }
        if (_dg.Length < model.Parameters * n) _dg = new double[model.Parameters * n];
        Model = model;
        // Dispersion counts as known only when sigmas are given; otherwise the residuals stay raw.
        KnownDispersion = !sigma.IsEmpty;
        y.CopyTo(_y);
        // An empty sigma copies nothing and leaves older values behind, but they are read only
        // when KnownDispersion is true.
        sigma.CopyTo(_sigma);
    }

    /// <summary>The modelled shape.</summary>
    public IModel Model { get; private set; }

    /// <inheritdoc/>
    public int Parameters => Model.Parameters;

    /// <inheritdoc/>
    public int Residuals => Model.Bins;

    /// <inheritdoc/>
    public int Observations => Model.Bins;

    /// <inheritdoc/>
    public bool KnownDispersion { get; private set; }

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r)
    {
        if (r.Length != Residuals) throw new ArgumentException("Shapes differ.");
        // The model writes its values into r, then each bin becomes (model - y)/sigma; with model
        // 5, y 3 and sigma 2 that gives 1.
        Model.Evaluate(x, r);
        for (int i = 0; i < r.Length; i++)
        {
            r[i] -= _y[i];
            if (KnownDispersion) r[i] /= _sigma[i];
        }
    }

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j)
    {
        int parameters = Parameters, residuals = Residuals;
        if (r.Length != residuals || j.Rows != parameters || j.Cols != residuals)
            throw new ArgumentException("Shapes differ.");
        Model.Evaluate(x, r, j);
        for (int i = 0; i < residuals; i++)
        {
            r[i] -= _y[i];
            if (KnownDispersion)
            {
                r[i] /= _sigma[i];
                // Column i holds residual i's derivatives, so it is divided by the same sigma as
                // the residual.
                Scale(j.Col(i), _sigma[i]);
            }
        }
    }

    /// <inheritdoc/>
    public void Fisher(ReadOnlySpan<double> x, Span2D<double> information)
    {
        int parameters = Parameters, residuals = Residuals;
        if (x.Length != parameters || information.Rows != parameters || information.Cols != parameters)
            throw new ArgumentException("Shapes differ.");
        var dg = _dg.AsSpan(0, parameters * residuals).AsSpan2D(parameters, residuals);
        Model.Evaluate(x, _g.AsSpan(0, residuals), dg);
        // Cleared because the loop below only adds to it.
        information.Clear();
        for (int i = 0; i < residuals; i++)
        {
            var column = dg.Col(i);
            // Scaling changes _dg in place, which is harmless because every call recomputes it.
            if (KnownDispersion) Scale(column, _sigma[i]);
            // Fills the whole square as the sum over bins of the weighted derivatives' outer
            // products, so no mirroring step is needed.
            for (int j = 0; j < parameters; j++)
                for (int k = 0; k < parameters; k++)
                    information[j, k] += column[j] * column[k];
        }
    }

    private static void Scale(Span<double> column, double sigma)
    {
        for (int j = 0; j < column.Length; j++) column[j] /= sigma;
    }
}
