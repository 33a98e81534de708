using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// Every requested bin gets the same expected count, so the one parameter is also the only
/// derivative.
/// </summary>
public sealed class FlatBackground(int bins) : IModel
{
    /// <summary>1</summary>
    public int Parameters => 1;
    /// <summary>The bins</summary>
    public int Bins { get; } = bins > 0 ? bins : throw new ArgumentOutOfRangeException(nameof(bins), bins, "must be > 0");

    /// <summary>Evaluates the background.</summary>
    /// <param name="x">(b).</param>
    /// <param name="bins">The requested bins, in increasing order.</param>
    /// <param name="g">Receives the expected counts per requested bin.</param>
    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g)
    {
        ModelShape.Check(this, x, bins, g.Length);
        g.Fill(x[0]);
    }

    /// <summary>
    /// Same values as the plain overload, plus the derivative row: 𝜕g/𝜕b is 1 in every requested
    /// bin.
    /// </summary>
    public void Evaluate(ReadOnlySpan<double> x, ReadOnlySpan<int> bins, Span<double> g, Span2D<double> dg)
    {
        ModelShape.Check(this, x, bins, g.Length);
        ModelShape.Check(this, dg, g.Length);
        g.Fill(x[0]);
        for (var j = 0; j < g.Length; ++j)
            dg[0, j] = 1;
    }
}
