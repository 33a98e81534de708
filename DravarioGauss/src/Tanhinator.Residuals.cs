using Dravario.Runtime;

namespace Dravario.Gauss;

public sealed partial class Tanhinator
{
    /// <summary>
    /// The residuals, and with <paramref name="jacobian"/> their derivatives, chunk by chunk of samples, the chunks
    /// spread over <see cref="Threads"/> workers each with a workspace of its own.
    /// </summary>
    unsafe void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j, bool jacobian)
    {
        if (x.Length != Weights || r.Length != Samples)
            throw new ArgumentException("Shapes differ.");
        if (jacobian && (j.Rows != Weights || j.Cols != Samples))
            throw new ArgumentException("Shapes differ.");
        fixed (double* px = x)
        fixed (double* pr = r)
        {
            if (!jacobian) { Chunks(px, pr, null, 0); return; }
            fixed (double* pj = &j[0, 0]) Chunks(px, pr, pj, j.Stride);
        }
    }

    unsafe void Chunks(double* px, double* pr, double* pj, int stride)
    {
        int chunks = (Samples + Chunk - 1) / Chunk;
        if (_parallel is null || chunks == 1)
        {
            var w = new Workspace(_sizes);
            for (var c = 0; c < chunks; c++) Run(c, w, px, pr, pj, stride);
            return;
        }
        // The pinned addresses travel into the workers as integers.
        nint ax = (nint)px, ar = (nint)pr, aj = (nint)pj;
        Parallel.For(0, chunks, _parallel, () => new Workspace(_sizes), (c, _, w) =>
        {
            Run(c, w, (double*)ax, (double*)ar, (double*)aj, stride);
            return w;
        }, _ => { });
    }
}
