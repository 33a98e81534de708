using System.Runtime.CompilerServices;
using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>The Fisher information of counts that fluctuate around their expectation: information +=
/// (1 / g) · 𝐝 𝐝ᵀ, over the bins whose expectation g is at least 1e-16.</summary>
internal static class FisherKernel
{
    /// <summary>Adds one bin's term; the caller mirrors once when their list is done.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Bin(ReadOnlySpan<double> d, double g, Span2D<double> information)
    {
        // Bins with expectation under 1e-16 are skipped, which keeps 1/g from blowing up.
        if (g < 1e-16)
            return;

        for (var p = 0; p < d.Length; ++p)
        {
            var q = d[p] / g;
            // Only the lower triangle is filled (r ≥ p); Mirror copies it to the upper one.
            for (var r = p; r < d.Length; ++r)
                information[r, p] += q * d[r];
        }
    }

    public static void Mirror(Span2D<double> information)
    {
        for (int n = information.Rows, p = 0; p < n; ++p)
            for (var r = p + 1; r < n; ++r)
                information[p, r] = information[r, p];
    }

    /// <summary>Sets the information to the sum of every bin's term.</summary>
    public static void Sum(ReadOnlySpan2D<double> d, ReadOnlySpan<double> g, Span2D<double> information)
    {
        // Cleared first, because Bin adds to whatever the matrix already holds.
        information.Clear();
        for (var i = 0; i < g.Length; ++i)
            Bin(d.Col(i), g[i], information);

        Mirror(information);
    }
}
