using Dravario.Runtime;
using System.Linq;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>The models on a doubling bin grid: the baseline bins before one, the doubling tail from it
/// on, each decay's share of the doubling bins.</summary>
public sealed class ExpTailBinShapes : ISeparableModel
{
    /// <summary>
    /// Maps lifetime k to shape k, or k + 1 when the background occupies shape 0, as in
    /// ExpTailShapes.
    /// </summary>
    private readonly (int Shape, int Term)[] _pairs;

    /// <param name="before">The baseline bins before the first doubling bin.</param>
    /// <param name="tail">The doubling bins from the first one, in increasing time.</param>
    /// <param name="components">The lifetimes (&gt; 0).</param>
    /// <param name="background">Whether the fold keeps the flat background term.</param>
    public ExpTailBinShapes(int before, DoublingBins tail, int components, bool background = true)
    {
        ArgumentNullException.ThrowIfNull(tail);
        if (before < 0)
            throw new ArgumentOutOfRangeException(nameof(before), before, "must be >= 0");
        if (components < 1)
            throw new ArgumentOutOfRangeException(nameof(components), components, "must be > 0");

        Before = before;
        Tail = tail;
        Components = components;
        Background = background;
        // With the background on, shape 0 is the flat term, so two lifetimes give pairs (1, 0) and
        // (2, 1).
        var offset = background ? 1 : 0;
        _pairs = [.. Enumerable.Range(0, components).Select(k => (offset + k, k))];
    }

    /// <summary>The baseline bins before the first doubling one (&gt;= 0).</summary>
    public int Before { get; }
    /// <summary>The doubling bins from the first one, in increasing time.</summary>
    public DoublingBins Tail { get; }
    /// <summary>The lifetimes (&gt; 0).</summary>
    public int Components { get; }
    /// <inheritdoc/>
    public bool Background { get; }
    /// <inheritdoc/>
    public int Shapes => Components + (Background ? 1 : 0);
    /// <inheritdoc/>
    public int Parameters => Components;
    /// <summary>The bins initially.</summary>
    public int Bins => Before + Tail.Count;
    /// <inheritdoc/>
    public ReadOnlySpan<(int Shape, int Term)> Pairs => _pairs;

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives)
    {
        int bins = Bins, off = Background ? 1 : 0, tail = Tail.Count;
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
            // The factor is formed once per run of equal widths.
            int width = 0;
            ExpTailBinYFull e = default;
            for (int i = 0; i < tail; i++)
            {
                if (Tail.Width(i) != width) e = new ExpTailBinYFull(theta[k], width = Tail.Width(i));
                e.Eval(r, Tail.Edge(i));
                shapes[off + k, Before + i] = r[0];
                if (wanted) derivatives[k, Before + i] = r[1];
            }
        }
        // The background is a count per channel, so a doubling bin holds its width's worth.
        if (Background)
            for (int b = 0; b < bins; b++) shapes[0, b] = b < Before ? 1 : Tail.Width(b - Before);
    }
}
