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
    private readonly (int Parameter, int Component)[] _pairs = [.. Enumerable.Range(0, components)
        .Select(k => ((background ? 1 : 0) + k, k))];

    /// <inheritdoc/>
    public int Shapes => Components + (Background ? 1 : 0);
    /// <inheritdoc/>
    public int Parameters => Components;
    /// <summary>The bins initially.</summary>
    public int Bins => Before + Tail;
    /// <inheritdoc/>
    public ReadOnlySpan<(int Parameter, int Component)> Pairs => _pairs;
}
