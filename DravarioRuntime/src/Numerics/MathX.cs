using System.Threading.Tasks;

namespace Dravario.Runtime.Numerics;

/// <summary>
/// Dense linear algebra on column-major 2D spans (Cholesky, pivoted Householder QR, one-sided Jacobi SVD), the error
/// function family, and the small signal helpers the colour maps smooth with.
/// </summary>
public static class MathX
{
    private const double Epsilon = 2.220446049250313e-16;

    /// <summary>The dot product of two spans of one length.</summary>
    public static double Dot(ReadOnlySpan<double> x, ReadOnlySpan<double> y)
    {
        if (x.Length != y.Length) throw new ArgumentException($"{x.Length} values against {y.Length}", nameof(y));
        double a = 0, b = 0;
        int i = 0;
        for (; i + 1 < x.Length; i += 2) { a += x[i] * y[i]; b += x[i + 1] * y[i + 1]; }
        if (i < x.Length) a += x[i] * y[i];
        return a + b;
    }

    /// <summary>y += a·x.</summary>
    public static void Axpy(double a, ReadOnlySpan<double> x, Span<double> y)
    {
        if (x.Length != y.Length) throw new ArgumentException($"{x.Length} values against {y.Length}", nameof(y));
        for (int i = 0; i < x.Length; i++) y[i] += a * x[i];
    }

    // ---------------------------------------------------------------- the error function family

    /// <summary>The error function.</summary>
    public static double Erf(double x)
    {
        if (double.IsNaN(x)) return double.NaN;
        if (Math.Abs(x) < 1) return x * ErfSeries(x * x);
        return x > 0 ? 1 - Erfc(x) : Erfc(-x) - 1;
    }

    /// <summary>The complementary error function, accurate in relative terms far into the right tail.</summary>
    public static double Erfc(double x)
    {
        if (double.IsNaN(x)) return double.NaN;
        if (Math.Abs(x) < 1) return 1 - x * ErfSeries(x * x);
        if (x < 0) return 2 - Erfc(-x);
        if (x > 27.3) return 0;
        return Math.Exp(-x * x) * Erfcx(x);
    }

    /// <summary>The scaled complementary error function exp(x²)·erfc(x), finite for every large positive x.</summary>
    public static double Erfcx(double x)
    {
        if (double.IsNaN(x)) return double.NaN;
        if (x < 0)
        {
            // erfcx(-x) = 2 exp(x²) − erfcx(x); past about 26.6 the first term overflows.
            if (x < -26.6) return double.PositiveInfinity;
            return 2 * Math.Exp(x * x) - Erfcx(-x);
        }
        if (x < 1) return Math.Exp(x * x) * (1 - x * ErfSeries(x * x));
        if (x < 50)
        {
            // The continued fraction of erfc, evaluated backwards, with terms enough for full
            // precision from x = 1 on.
            int terms = x < 1.5 ? 200 : x < 2 ? 120 : x < 2.5 ? 70 : x < 4 ? 40 : 25;
            double f = 0;
            for (int k = terms; k >= 1; k--) f = 0.5 * k / (x + f);
            return 1 / (Math.Sqrt(Math.PI) * (x + f));
        }
        // The asymptotic series, 1/(x√π) (1 − 1/(2x²) + 3/(4x⁴) − …).
        double z = 1 / (2 * x * x);
        return (1 - z * (1 - 3 * z * (1 - 5 * z))) / (x * Math.Sqrt(Math.PI));
    }

    /// <summary>erf(x)/x for small x, from its Taylor series in x².</summary>
    private static double ErfSeries(double x2)
    {
        // 2/√π Σ (−1)ⁿ x²ⁿ / (n! (2n + 1)); 30 terms are exact to rounding for x² < 1.
        double term = 1, sum = 1;
        for (int n = 1; n < 30; n++)
        {
            term *= -x2 / n;
            sum += term / (2 * n + 1);
        }
        return 1.1283791670955126 * sum;
    }

    // ---------------------------------------------------------------- Cholesky

    /// <summary>
    /// The Cholesky factor L (A = L·Lᵀ) in place in the lower triangle of <paramref name="a"/>, which is all that is
    /// read; false where a pivot falls to <paramref name="tol"/> times its diagonal entry or below.
    /// </summary>
    public static bool Cholesky(Span2D<double> a, double tol = 1e-14)
    {
        int n = a.Rows;
        if (a.Cols != n) throw new ArgumentException("The matrix is not square.", nameof(a));
        for (int j = 0; j < n; j++)
        {
            var cj = a.Col(j);
            double diagonal = cj[j], d = diagonal;
            for (int k = 0; k < j; k++) d -= a[j, k] * a[j, k];
            if (!(d > tol * Math.Abs(diagonal)) || !(d > 0)) return false;
            double l = Math.Sqrt(d);
            cj[j] = l;
            for (int k = 0; k < j; k++)
            {
                var ck = a.Col(k);
                double ljk = ck[j];
                if (ljk == 0) continue;
                for (int i = j + 1; i < n; i++) cj[i] -= ck[i] * ljk;
            }
            for (int i = j + 1; i < n; i++) cj[i] /= l;
        }
        return true;
    }

    /// <summary>Solves L·Lᵀ x = b in place, L the lower triangle of <paramref name="factor"/>.</summary>
    public static void CholeskySolve(ReadOnlySpan2D<double> factor, Span<double> b)
    {
        int n = factor.Rows;
        if (b.Length != n) throw new ArgumentException($"{b.Length} values for {n} rows", nameof(b));
        for (int j = 0; j < n; j++)
        {
            var c = factor.Col(j);
            b[j] /= c[j];
            double v = b[j];
            for (int i = j + 1; i < n; i++) b[i] -= c[i] * v;
        }
        for (int j = n - 1; j >= 0; j--)
        {
            var c = factor.Col(j);
            double v = b[j];
            for (int i = j + 1; i < n; i++) v -= c[i] * b[i];
            b[j] = v / c[j];
        }
    }

    /// <summary>The whole inverse of L·Lᵀ, both triangles, from the factor.</summary>
    public static void CholeskyInverse(ReadOnlySpan2D<double> factor, Span2D<double> inverse)
    {
        int n = factor.Rows;
        if (inverse.Rows != n || inverse.Cols != n) throw new ArgumentException("Shapes differ.", nameof(inverse));
        for (int j = 0; j < n; j++)
        {
            var column = inverse.Col(j);
            column.Clear();
            column[j] = 1;
            CholeskySolve(factor, column);
        }
    }

    /// <summary>
    /// N = J·W·Jᵀ, both triangles, J being parameters × residuals and W the diagonal weights (none when empty).
    /// </summary>
    public static void NormalMatrix(ReadOnlySpan2D<double> j, ReadOnlySpan<double> w, Span2D<double> n, ParallelOptions? parallel = null)
    {
        int p = j.Rows, m = j.Cols;
        if (n.Rows != p || n.Cols != p) throw new ArgumentException("Shapes differ.", nameof(n));
        if (!w.IsEmpty && w.Length != m) throw new ArgumentException($"{w.Length} weights for {m} residuals", nameof(w));
        n.Clear();
        int chunks = parallel is null ? 1 : Math.Min(Math.Max(1, m / 512), 64);
        if (chunks <= 1)
        {
            for (int k = 0; k < m; k++) RankOne(j.Col(k), w.IsEmpty ? 1 : w[k], n);
        }
        else
        {
            // Each chunk of residuals sums into its own block; the blocks are added in order.
            var partial = new double[chunks * p * p];
            var jj = new double[p * m];
            for (int k = 0; k < m; k++) j.Col(k).CopyTo(jj.AsSpan(k * p, p));
            var ww = w.IsEmpty ? null : w.ToArray();
            Parallel.For(0, chunks, parallel, c =>
            {
                var block = partial.AsSpan(c * p * p, p * p).AsSpan2D(p, p);
                int from = (int)((long)m * c / chunks), to = (int)((long)m * (c + 1) / chunks);
                for (int k = from; k < to; k++) RankOne(jj.AsSpan(k * p, p), ww is null ? 1 : ww[k], block);
            });
            for (int c = 0; c < chunks; c++)
            {
                var block = partial.AsSpan(c * p * p, p * p).AsSpan2D(p, p);
                for (int b = 0; b < p; b++)
                    for (int a = b; a < p; a++) n[a, b] += block[a, b];
            }
        }
        for (int b = 0; b < p; b++)
            for (int a = b + 1; a < p; a++) n[b, a] = n[a, b];
    }

    private static void RankOne(ReadOnlySpan<double> column, double weight, Span2D<double> n)
    {
        if (weight == 0) return;
        for (int b = 0; b < column.Length; b++)
        {
            double v = weight * column[b];
            if (v == 0) continue;
            var target = n.Col(b);
            for (int a = b; a < column.Length; a++) target[a] += v * column[a];
        }
    }

    // ---------------------------------------------------------------- QR

    /// <summary>
    /// The Householder QR of <paramref name="a"/> with column pivoting, in place: R in the upper triangle, in the
    /// pivoted column order (column c of R is original column <c>perm[c]</c>), the reflectors below it with their
    /// scales in <paramref name="tau"/>. Returns the rank, the diagonal of R being cut at a relative
    /// max(rows, cols)·ε·10.
    /// </summary>
    public static int QR(Span2D<double> a, Span<double> tau, Span<int> perm)
    {
        int m = a.Rows, n = a.Cols, steps = Math.Min(m, n);
        if (tau.Length < n || perm.Length < n) throw new ArgumentException($"scratch shorter than {n} columns");
        Span<double> norms = n <= 256 ? stackalloc double[2 * n] : new double[2 * n];
        var partial = norms[..n];
        var full = norms[n..];
        for (int c = 0; c < n; c++)
        {
            perm[c] = c;
            var col = a.Col(c);
            partial[c] = full[c] = Math.Sqrt(Dot(col, col));
        }
        tau[..n].Clear();
        double first = 0;
        int rank = 0;
        for (int k = 0; k < steps; k++)
        {
            // The column with the largest remaining norm goes next.
            int pivot = k;
            for (int c = k + 1; c < n; c++) if (partial[c] > partial[pivot]) pivot = c;
            if (pivot != k)
            {
                Swap(a.Col(k), a.Col(pivot));
                (perm[k], perm[pivot]) = (perm[pivot], perm[k]);
                (partial[k], partial[pivot]) = (partial[pivot], partial[k]);
                (full[k], full[pivot]) = (full[pivot], full[k]);
            }
            var x = a.Col(k)[k..];
            double norm = Math.Sqrt(Dot(x, x));
            if (k == 0) first = norm;
            if (norm <= first * Math.Max(m, n) * Epsilon * 10 || norm == 0) break;
            rank++;
            // The reflector v = x − β e₁ with v₀ = 1 stored implicitly, β = −sign(x₀)‖x‖.
            double beta = x[0] >= 0 ? -norm : norm;
            double t = (beta - x[0]) / beta;
            double scale = 1 / (x[0] - beta);
            for (int i = 1; i < x.Length; i++) x[i] *= scale;
            x[0] = beta;
            tau[k] = t;
            for (int c = k + 1; c < n; c++)
            {
                var y = a.Col(c)[k..];
                double s = y[0];
                for (int i = 1; i < y.Length; i++) s += x[i] * y[i];
                s *= t;
                y[0] -= s;
                for (int i = 1; i < y.Length; i++) y[i] -= s * x[i];
                // The norms left below row k are downdated, and recomputed when cancellation eats them.
                if (partial[c] != 0)
                {
                    double ratio = Math.Abs(y[0]) / partial[c];
                    double left = Math.Max(0, 1 - ratio * ratio);
                    double check = left * (partial[c] / full[c]) * (partial[c] / full[c]);
                    if (check <= 1e-8)
                    {
                        var rest = y[1..];
                        partial[c] = full[c] = Math.Sqrt(Dot(rest, rest));
                    }
                    else partial[c] *= Math.Sqrt(left);
                }
            }
        }
        return rank;
    }

    private static void Swap(Span<double> x, Span<double> y)
    {
        for (int i = 0; i < x.Length; i++) (x[i], y[i]) = (y[i], x[i]);
    }

    /// <summary>b ← Qᵀ b, with the reflectors of <see cref="QR"/>.</summary>
    public static void QRApplyQTranspose(ReadOnlySpan2D<double> qr, ReadOnlySpan<double> tau, Span<double> b)
    {
        int m = qr.Rows, steps = Math.Min(m, qr.Cols);
        if (b.Length != m) throw new ArgumentException($"{b.Length} values for {m} rows", nameof(b));
        for (int k = 0; k < steps; k++)
        {
            double t = tau[k];
            if (t == 0) continue;
            var v = qr.Col(k);
            double s = b[k];
            for (int i = k + 1; i < m; i++) s += v[i] * b[i];
            s *= t;
            b[k] -= s;
            for (int i = k + 1; i < m; i++) b[i] -= s * v[i];
        }
    }

    /// <summary>
    /// The least-squares solution of A x ≈ b from the QR of A cut to <paramref name="rank"/>: b is overwritten by
    /// Qᵀ b, x comes in the original column order, the columns past the rank zero.
    /// </summary>
    public static void QRSolve(ReadOnlySpan2D<double> qr, ReadOnlySpan<double> tau, ReadOnlySpan<int> perm, int rank, Span<double> b, Span<double> x)
    {
        int n = qr.Cols;
        if (x.Length != n) throw new ArgumentException($"{x.Length} values for {n} columns", nameof(x));
        QRApplyQTranspose(qr, tau, b);
        Span<double> z = n <= 256 ? stackalloc double[n] : new double[n];
        z.Clear();
        for (int k = rank - 1; k >= 0; k--)
        {
            double v = b[k];
            for (int c = k + 1; c < rank; c++) v -= qr[k, c] * z[c];
            z[k] = v / qr[k, k];
        }
        for (int c = 0; c < n; c++) x[perm[c]] = z[c];
    }

    // ---------------------------------------------------------------- SVD

    /// <summary>
    /// The thin SVD A = U·diag(s)·Vᵀ of a rows ≥ cols matrix by one-sided Jacobi rotations: U overwrites
    /// <paramref name="a"/>, the singular values come in descending order. False when the sweeps do not converge.
    /// </summary>
    public static bool Svd(Span2D<double> a, Span<double> s, Span2D<double> v)
    {
        int m = a.Rows, n = a.Cols;
        if (m < n) throw new ArgumentException($"{m} rows under {n} columns", nameof(a));
        if (s.Length != n || v.Rows != n || v.Cols != n) throw new ArgumentException("Shapes differ.");
        v.Clear();
        for (int i = 0; i < n; i++) v[i, i] = 1;
        bool converged = false;
        for (int sweep = 0; sweep < 60 && !converged; sweep++)
        {
            converged = true;
            for (int p = 0; p < n - 1; p++)
                for (int q = p + 1; q < n; q++)
                {
                    var ap = a.Col(p);
                    var aq = a.Col(q);
                    double alpha = Dot(ap, ap), beta = Dot(aq, aq), gamma = Dot(ap, aq);
                    if (gamma == 0 || Math.Abs(gamma) <= Epsilon * Math.Sqrt(alpha * beta)) continue;
                    converged = false;
                    double zeta = (beta - alpha) / (2 * gamma);
                    double t = Math.Sign(zeta == 0 ? 1 : zeta) / (Math.Abs(zeta) + Math.Sqrt(1 + zeta * zeta));
                    double c = 1 / Math.Sqrt(1 + t * t), sn = c * t;
                    Rotate(ap, aq, c, sn);
                    Rotate(v.Col(p), v.Col(q), c, sn);
                }
        }
        for (int j = 0; j < n; j++)
        {
            var col = a.Col(j);
            double norm = Math.Sqrt(Dot(col, col));
            s[j] = norm;
            if (norm > 0) for (int i = 0; i < m; i++) col[i] /= norm;
        }
        // Selection sort into descending order, the columns of U and V following.
        for (int j = 0; j < n - 1; j++)
        {
            int best = j;
            for (int k = j + 1; k < n; k++) if (s[k] > s[best]) best = k;
            if (best == j) continue;
            (s[j], s[best]) = (s[best], s[j]);
            Swap(a.Col(j), a.Col(best));
            Swap(v.Col(j), v.Col(best));
        }
        return converged;
    }

    private static void Rotate(Span<double> x, Span<double> y, double c, double s)
    {
        for (int i = 0; i < x.Length; i++)
        {
            double a = x[i], b = y[i];
            x[i] = c * a - s * b;
            y[i] = s * a + c * b;
        }
    }

    /// <summary>The singular values above max(rows, count)·ε times the largest.</summary>
    public static int SvdRank(ReadOnlySpan<double> s, int rows)
    {
        if (s.IsEmpty || !(s[0] > 0)) return 0;
        double cut = s[0] * Math.Max(rows, s.Length) * Epsilon;
        int rank = 0;
        while (rank < s.Length && s[rank] > cut) rank++;
        return rank;
    }

    /// <summary>x = V·diag(1/s)·Uᵀ b over the first <paramref name="rank"/> singular values.</summary>
    public static void SvdSolve(ReadOnlySpan2D<double> u, ReadOnlySpan<double> s, ReadOnlySpan2D<double> v, int rank, ReadOnlySpan<double> b, Span<double> x)
    {
        if (b.Length != u.Rows || x.Length != v.Rows) throw new ArgumentException("Shapes differ.");
        x.Clear();
        for (int k = 0; k < rank; k++)
        {
            double c = Dot(u.Col(k), b) / s[k];
            Axpy(c, v.Col(k), x);
        }
    }

    // ---------------------------------------------------------------- signals

    /// <summary>A normalised Gaussian of <paramref name="length"/> samples centred on the middle one.</summary>
    public static double[] GaussianKernel(double sigma, int length)
    {
        if (!(sigma > 0)) throw new ArgumentOutOfRangeException(nameof(sigma), sigma, "must be > 0");
        if (length < 1) throw new ArgumentOutOfRangeException(nameof(length), length, "must be > 0");
        var kernel = new double[length];
        double centre = 0.5 * (length - 1), sum = 0;
        for (int i = 0; i < length; i++)
        {
            double z = (i - centre) / sigma;
            sum += kernel[i] = Math.Exp(-0.5 * z * z);
        }
        for (int i = 0; i < length; i++) kernel[i] /= sum;
        return kernel;
    }

    /// <summary>The discrete convolution of <paramref name="x"/> with <paramref name="kernel"/>, sized as <paramref name="mode"/> says.</summary>
    public static double[] Convolve1D(double[] x, double[] kernel, ConvolutionMode mode)
    {
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(kernel);
        int n = x.Length, k = kernel.Length;
        if (n == 0 || k == 0) return [];
        var full = new double[n + k - 1];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < k; j++) full[i + j] += x[i] * kernel[j];
        switch (mode)
        {
            case ConvolutionMode.Full:
                return full;
            case ConvolutionMode.Same:
            {
                int size = Math.Max(n, k), start = (n + k - 1 - size) / 2;
                return full.AsSpan(start, size).ToArray();
            }
            case ConvolutionMode.Valid:
            {
                int size = Math.Max(n, k) - Math.Min(n, k) + 1;
                return full.AsSpan(Math.Min(n, k) - 1, size).ToArray();
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "no such mode");
        }
    }
}
