using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>
/// Evaluation over all bins of a model, in order.
/// </summary>
public static class ModelExtensions
{
    /// <summary>The shape over bins 0..Bins - 1.</summary>
    public static void Evaluate(this IModel model, ReadOnlySpan<double> x, Span<double> g)
        => model.Evaluate(x, Identity.UpTo(model.Bins), g);

    /// <summary>As Evaluate, with the derivative rows written too, each at its own column.</summary>
    public static void Evaluate(this IModel model, ReadOnlySpan<double> x,
                                Span<double> g, Span2D<double> dg)
        => model.Evaluate(x, Identity.UpTo(model.Bins), g, dg);

    /// <summary>The shapes alone, no derivative rows.</summary>
    internal static void Evaluate(this ISeparableModel model, ReadOnlySpan<double> theta, Span2D<double> shapes)
        => model.Evaluate(theta, shapes, default);
}

/// <summary>
/// The indices 0..count - 1, shared and grown only on demand; a grown array is
/// filled before it is published.
/// </summary>
internal static class Identity
{
    private static int[] s_index = Array.Empty<int>();

    /// <summary>
    /// Callers may read the array while another thread grows it; the array is filled before
    /// Volatile.Write publishes it, so a reader never sees it part-filled.
    /// </summary>
    public static ReadOnlySpan<int> UpTo(int count)
    {
        var index = Volatile.Read(ref s_index);
        if (index.Length < count)
        {
            // The size at least doubles, so growing one at a time stays linear in the total.
            index = new int[Math.Max(count, 2 * index.Length)];
            for (int i = 0; i < index.Length; i++) index[i] = i;
            Volatile.Write(ref s_index, index);
        }
        return index.AsSpan(0, count);
    }
}

/// <summary>Checks of the arguments a model is evaluated with.</summary>
internal static class ModelShape
{
    public static void Check(IModel m, ReadOnlySpan<double> x, ReadOnlySpan<int> bins, int g)
    {
        if (x.Length != m.Parameters || g != bins.Length)
            throw new ArgumentException("Shapes differ.");
        foreach (int j in bins)
            if ((uint)j >= (uint)m.Bins) throw new ArgumentOutOfRangeException(nameof(bins), j, "not a bin");
    }

    public static void Check(IModel m, Span2D<double> dg, int cols)
    {
        if (dg.Rows != m.Parameters || dg.Cols != cols) throw new ArgumentException("Shapes differ.");
    }
}
