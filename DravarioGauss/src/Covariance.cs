using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// Errors and covariance from a Fisher information: the free block, scaled to a unit diagonal, inverted over its
/// eigenvalues above <c>epsilon</c> times the largest, the held parameters left out as NaN.
/// </summary>
internal static class Covariance
{
    /// <summary>The one-sigma errors, the square roots of the inverse's diagonal; returns the rank of the free block.</summary>
    public static int ErrorsFromInformation(ReadOnlySpan2D<double> information, ReadOnlySpan<bool> held = default,
        Span<double> errors = default, double epsilon = 1e-12)
    {
        int n = information.Rows;
        if (errors.Length != n) throw new ArgumentException($"{errors.Length} errors for {n} parameters", nameof(errors));
        var covariance = new double[n * n];
        int rank = FromInformation(information, held, covariance.AsSpan().AsSpan2D(n, n), epsilon);
        for (int i = 0; i < n; i++)
        {
            double v = covariance[i * n + i];
            errors[i] = v >= 0 ? Math.Sqrt(v) : double.NaN;
        }
        return rank;
    }

    /// <summary>The covariance, the inverse of the free block, NaN in the held rows and columns; returns the rank.</summary>
    public static int FromInformation(ReadOnlySpan2D<double> information, ReadOnlySpan<bool> held,
        Span2D<double> covariance, double epsilon = 1e-12)
    {
        int n = information.Rows;
        if (information.Cols != n || covariance.Rows != n || covariance.Cols != n)
            throw new ArgumentException("Shapes differ.");
        if (!held.IsEmpty && held.Length != n) throw new ArgumentException($"{held.Length} flags for {n} parameters", nameof(held));
        for (int c = 0; c < n; c++) covariance.Col(c).Fill(double.NaN);

        Span<int> free = stackalloc int[n];
        int f = 0;
        for (int i = 0; i < n; i++) if (held.IsEmpty || !held[i]) free[f++] = i;
        if (f == 0) return 0;

        // The free block scaled by its diagonal; a parameter with no information keeps a scale of one.
        var scale = new double[f];
        for (int a = 0; a < f; a++)
        {
            double d = information[free[a], free[a]];
            if (double.IsNaN(d)) return 0;
            scale[a] = d > 0 ? 1 / Math.Sqrt(d) : 1;
        }
        var s = new double[f * f];
        var block = s.AsSpan().AsSpan2D(f, f);
        for (int b = 0; b < f; b++)
            for (int a = 0; a < f; a++)
            {
                double v = information[free[a], free[b]];
                if (!double.IsFinite(v)) return 0;
                block[a, b] = scale[a] * v * scale[b];
            }
        // Symmetric: the SVD is the eigen-decomposition, an eigenvalue's sign that of uₖ·vₖ.
        var values = new double[f];
        var v2 = new double[f * f];
        var vectors = v2.AsSpan().AsSpan2D(f, f);
        if (!MathX.Svd(block, values, vectors)) return 0;
        double cut = epsilon * values[0];
        var inverse = new double[f * f];
        int rank = 0;
        for (int k = 0; k < f; k++)
        {
            if (!(values[k] > cut) || MathX.Dot(block.Col(k), vectors.Col(k)) <= 0) continue;
            rank++;
            var u = vectors.Col(k);
            double w = 1 / values[k];
            for (int b = 0; b < f; b++)
                for (int a = 0; a < f; a++) inverse[b * f + a] += w * u[a] * u[b];
        }
        for (int b = 0; b < f; b++)
            for (int a = 0; a < f; a++)
                covariance[free[a], free[b]] = scale[a] * inverse[b * f + a] * scale[b];
        return rank;
    }
}
