using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

internal readonly partial struct GaussIrfDecay {
    /// <summary>
    /// Every bin's mass from its two edges, and each derivative row the difference of the edges' derivatives; without
    /// derivatives the bins past the spent point follow the geometric tail.
    /// </summary>
    private void Sweep(DoublingBins? bins, Span<double> mass, Span2D<double> d) {
        int n = mass.Length, rows = d.Rows;
        if (rows != 0 && d.Cols != n) throw new ArgumentException($"{d.Cols} derivative columns for {n} bins", nameof(d));
        Span<double> a = stackalloc double[2 + rows], b = stackalloc double[2 + rows];
        Edge(At(bins, 0), a);
        for (int i = 0; i < n; i++) {
            if (rows == 0 && At(bins, i) >= _spent) {
                Tail(bins, i, a[1], mass);
                return;
            }
            Edge(At(bins, i + 1), b);
            mass[i] = Mass(a, b);
            for (int e = 0; e < rows; e++) d[e, i] = b[2 + e] - a[2 + e];
            b.CopyTo(a);
        }
    }
}
