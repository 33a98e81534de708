using System.Threading.Tasks;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// Steps from the weighted Jacobian itself, no normal matrix formed: the damped system (J W Jᵀ + μ D) s = −g is
/// solved through the pivoted QR of the stacked matrix [W^½ Jᵀ; (μ D)^½] over the parameters not held.
/// </summary>
internal class QrStepSolver : IStepSolver
{
    private int _parameters, _residuals;
    private double[] _b = [], _stacked = [], _tau = [], _h = [];
    private int[] _perm = [], _free = [];

    /// <inheritdoc />
    public void Prepare(ReadOnlySpan2D<double> j, ReadOnlySpan<double> w, ReadOnlySpan<double> r, ParallelOptions? parallel)
    {
        int p = _parameters = j.Rows, n = _residuals = j.Cols;
        Buffers.Grow(ref _b, n * p);
        Buffers.Grow(ref _stacked, (n + p) * p);
        Buffers.Grow(ref _tau, p);
        Buffers.Grow(ref _h, p);
        Buffers.Grow(ref _perm, p);
        Buffers.Grow(ref _free, p);
        // B = W^½ Jᵀ, residuals by parameters, column-major.
        var b = _b.AsSpan(0, n * p).AsSpan2D(n, p);
        for (int k = 0; k < n; k++)
        {
            double root = w.IsEmpty ? 1 : Math.Sqrt(Math.Max(0, w[k]));
            var column = j.Col(k);
            for (int i = 0; i < p; i++) b[k, i] = root * column[i];
        }
    }

    /// <inheritdoc />
    public bool Solve(ReadOnlySpan<double> d, double mu, ReadOnlySpan<double> g, ReadOnlySpan<bool> active, Span<double> step)
    {
        int p = _parameters, n = _residuals, f = 0;
        for (int i = 0; i < p; i++) if (active.IsEmpty || !active[i]) _free[f++] = i;
        step.Clear();
        if (f == 0) return true;
        var b = _b.AsSpan(0, n * p).AsSpan2D(n, p);
        var a = _stacked.AsSpan(0, (n + f) * f).AsSpan2D(n + f, f);
        a.Clear();
        for (int c = 0; c < f; c++)
        {
            int i = _free[c];
            b.Col(i).CopyTo(a.Col(c));
            a[n + c, c] = Math.Sqrt(mu * d[i]);
        }
        var perm = _perm.AsSpan(0, f);
        var tau = _tau.AsSpan(0, f);
        if (MathX.QR(a, tau, perm) < f) return false;
        // With A P = Q R the system is P Rᵀ R Pᵀ s = −g: h = −Pᵀ g through Rᵀ, then R.
        var h = _h.AsSpan(0, f);
        for (int c = 0; c < f; c++) h[c] = -g[_free[perm[c]]];
        if (!Finish(a, h)) return false;
        for (int c = 0; c < f; c++) step[_free[perm[c]]] = h[c];
        return true;
    }

    /// <summary>Solves Rᵀ R u = h in place, R the upper triangle of <paramref name="r"/>.</summary>
    protected virtual bool Finish(Span2D<double> r, Span<double> h)
    {
        int f = h.Length;
        for (int c = 0; c < f; c++)
        {
            double v = h[c];
            for (int k = 0; k < c; k++) v -= r[k, c] * h[k];
            h[c] = v / r[c, c];
        }
        for (int c = f - 1; c >= 0; c--)
        {
            double v = h[c];
            for (int k = c + 1; k < f; k++) v -= r[c, k] * h[k];
            h[c] = v / r[c, c];
        }
        foreach (double v in h) if (!double.IsFinite(v)) return false;
        return true;
    }

    /// <inheritdoc />
    public double Quadratic(ReadOnlySpan<double> step)
    {
        int p = _parameters, n = _residuals;
        var b = _b.AsSpan(0, n * p).AsSpan2D(n, p);
        double q = 0;
        for (int k = 0; k < n; k++)
        {
            double v = 0;
            for (int i = 0; i < p; i++) v += b[k, i] * step[i];
            q += v * v;
        }
        return q;
    }
}

/// <summary>
/// As <see cref="QrStepSolver"/>, the triangular factor then decomposed by its singular values and the directions
/// under their rank cut left out, so nearly dependent parameters do not blow the step up.
/// </summary>
internal sealed class SvdStepSolver : QrStepSolver
{
    private double[] _u = [], _s = [], _v = [], _y = [];

    protected override bool Finish(Span2D<double> r, Span<double> h)
    {
        int f = h.Length;
        Buffers.Grow(ref _u, f * f);
        Buffers.Grow(ref _v, f * f);
        Buffers.Grow(ref _s, f);
        Buffers.Grow(ref _y, f);
        var u = _u.AsSpan(0, f * f).AsSpan2D(f, f);
        u.Clear();
        for (int c = 0; c < f; c++)
            for (int k = 0; k <= c; k++) u[k, c] = r[k, c];
        var s = _s.AsSpan(0, f);
        var v = _v.AsSpan(0, f * f).AsSpan2D(f, f);
        if (!MathX.Svd(u, s, v)) return false;
        int rank = MathX.SvdRank(s, r.Rows);
        if (rank == 0) return false;
        // Rᵀ R = V Σ² Vᵀ, so u = V Σ⁻² Vᵀ h over the kept directions.
        var y = _y.AsSpan(0, f);
        y.Clear();
        for (int k = 0; k < rank; k++)
            MathX.Axpy(MathX.Dot(v.Col(k), h) / (s[k] * s[k]), v.Col(k), y);
        y.CopyTo(h);
        return true;
    }
}
