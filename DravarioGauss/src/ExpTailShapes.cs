using Dravario.Runtime;
using System.Linq;

namespace Dravario.Gauss;

/// <summary>The separable decay terms on a bin grid: bg, e₁,…(, bin tail).</summary>
/// <param name="before">Bins before the first exponential bin.</param>
/// <param name="tail">Bins from the first exponential bin on.</param>
/// <param name="components">Lifetimes.</param>
/// <param name="background">Whether the fold keeps the flat background term.</param>
public sealed class ExpTailShapes(int before, int tail, int components, bool background = true) : ISeparableModel
{
    /// <summary>The baseline bins before the first exponential bin (&gt;= 0).</summary>
    public int Before { get; } = before >= 0 ? before : throw new ArgumentOutOfRangeException(nameof(before), before, "must be >= 0");
    /// <summary>The bins from the first exponential bin on (&gt; 0).</summary>
    public int Tail { get; } = tail > 0 ? tail : throw new ArgumentOutOfRangeException(nameof(tail), tail, "must be > 0");
    /// <summary>The lifetimes (&gt; 0).</summary>
    public int Components { get; } = components > 0 ? components : throw new ArgumentOutOfRangeException(nameof(components), components, "must be > 0");
    /// <inheritdoc/>
    public bool Background { get; } = background;

    /// <summary>
    /// Lifetime k sits at parameter k, and the shape index is shifted by one when the flat
    /// background takes shape 0.
    /// </summary>
    private readonly (int Shape, int Term)[] _pairs = [.. Enumerable.Range(0, components)
        .Select(k => ((background ? 1 : 0) + k, k))];

    /// <inheritdoc/>
    public int Shapes => Components + (Background ? 1 : 0);
    /// <inheritdoc/>
    public int Parameters => Components;
    /// <summary>The bins initially.</summary>
    public int Bins => Before + Tail;
    /// <inheritdoc/>
    public ReadOnlySpan<(int Shape, int Term)> Pairs => _pairs;

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives)
    {
        int bins = Bins, off = Background ? 1 : 0;
        bool wanted = derivatives.Rows > 0;
        if (theta.Length != Components || shapes.Rows != Shapes || shapes.Cols != bins
            || (wanted && (derivatives.Rows != Components || derivatives.Cols != bins)))
            throw new ArgumentException("Shapes differ.");
        shapes.Clear();
        if (wanted) derivatives.Clear();
        Span<double> r = stackalloc double[2];
        for (int k = 0; k < Components; k++)
        {
            // A lifetime that is not finite and positive poisons its row, so the fitter rejects the step.
            if (!(theta[k] > 0) || double.IsInfinity(theta[k]))
            {
                for (int b = 0; b < bins; b++) shapes[off + k, b] = double.NaN;
                continue;
            }
            var e = new ExpTailYFull(theta[k]);
            for (int j = 0; j < Tail; j++)
            {
                e.Eval(r, j);
                shapes[off + k, Before + j] = r[0];
                if (wanted) derivatives[k, Before + j] = r[1];
            }
        }
        if (Background)
            for (int b = 0; b < bins; b++) shapes[0, b] = 1;
    }
}
