using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// A separable model some of whose parameters are held fixed, the rest varying: it has the amplitudes
/// and the free parameters, so the variable projection fits it as a separable model, the derivatives
/// restricted to the free parameters, the held ones dropped.
/// </summary>
public sealed class PartialShapes : ISeparableModel
{
    private readonly double[] _full;
    private readonly double[] _rows;
    private readonly int[] _free;
    private readonly int[] _kept;
    private readonly (int Shape, int Parameter)[] _pairs;

    /// <summary>
    /// Holds the parameters of <paramref name="model"/> flagged in <paramref name="held"/> at <paramref name="values"/>.
    /// </summary>
    public PartialShapes(ISeparableModel model, ReadOnlySpan<double> values, ReadOnlySpan<bool> held)
    {
        ArgumentNullException.ThrowIfNull(model);
        int p = model.Parameters;
        if (values.Length != p || held.Length != p)
            throw new ArgumentException(
                $"{values.Length} values and {held.Length} flags for {p} parameters", nameof(held));
        var free = new List<int>();
        var position = new int[p];
        for (int j = 0; j < p; j++)
        {
            // Maps each model parameter to its index among the free ones, -1 for a held one; with
            // held {F, T, F} this gives {0, -1, 1}.
            position[j] = held[j] ? -1 : free.Count;
            if (!held[j]) free.Add(j);
        }
        if (free.Count == 0) throw new ArgumentException("every parameter held", nameof(held));
        var pairs = new List<(int, int)>();
        var kept = new List<int>();
        var inner = model.Pairs;
        for (int k = 0; k < inner.Length; k++)
        {
            var (shape, parameter) = inner[k];
            // A pair on a held parameter has no derivative to fit and is dropped; _kept remembers
            // which inner derivative row each remaining pair reads.
            if (position[parameter] >= 0)
            {
                pairs.Add((shape, position[parameter]));
                kept.Add(k);
            }
        }
        Model = model;
        _full = values.ToArray();
        _free = free.ToArray();
        _kept = kept.ToArray();
        _pairs = pairs.ToArray();
        // Holds every derivative row of the inner model, held pairs included, since the inner
        // model fills them all.
        _rows = new double[inner.Length * model.Bins];
    }

    /// <summary>The model, its parameters held in part.</summary>
    public ISeparableModel Model { get; }

    /// <summary>The free parameters' positions in the model's vector, in order.</summary>
    public ReadOnlySpan<int> Free => _free;

    /// <inheritdoc/>
    public int Shapes => Model.Shapes;

    /// <inheritdoc/>
    public int Parameters => _free.Length;

    /// <inheritdoc/>
    public int Bins => Model.Bins;

    /// <inheritdoc/>
    public ReadOnlySpan<(int Shape, int Term)> Pairs => _pairs;

    /// <summary>
    /// The model's full parameter vector for the free <paramref name="theta"/>, the held at their values.
    /// </summary>
    public void Fill(ReadOnlySpan<double> theta, Span<double> full)
    {
        if (theta.Length != Parameters || full.Length != Model.Parameters)
            throw new ArgumentException("Shapes differ.");
        // The held values are copied first, then the free ones written over them, so held entries
        // always carry their fixed values.
        _full.CopyTo(full);
        for (int j = 0; j < _free.Length; j++) full[_free[j]] = theta[j];
    }

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives)
    {
        int pairs = _pairs.Length, bins = Bins, inner = Model.Pairs.Length;
        // An empty derivative span asks for shapes only, and the inner model is handed an empty
        // one as well.
        bool wanted = derivatives.Rows > 0;
        if (shapes.Rows != Shapes || shapes.Cols != bins ||
            (wanted && (derivatives.Rows != pairs || derivatives.Cols != bins)))
            throw new ArgumentException("Shapes differ.");
        Span<double> full = stackalloc double[Model.Parameters];
        Fill(theta, full);
        var rows = _rows.AsSpan().AsSpan2D(inner, bins);
        Model.Evaluate(full, shapes, wanted ? rows : default);
        if (!wanted) return;
        // Picks out the derivative rows of the kept pairs, in the order Pairs lists them.
        for (int p = 0; p < pairs; p++)
            for (int i = 0; i < bins; i++)
                derivatives[p, i] = rows[_kept[p], i];
    }
}
