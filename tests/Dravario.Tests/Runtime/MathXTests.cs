/*
 * Checks MathX's dense solvers and error functions. The solvers overwrite column-major spans in
 * place, so each step clones the shared fixtures before factorising. Cholesky, pivoted QR and SVD
 * each solve the same positive definite system. A singular matrix checks that Cholesky refuses it
 * while QR and SvdRank report rank 2. Erf, Erfc and Erfcx are compared against tabulated values.
 */
using Dravario.Runtime;
using Dravario.Runtime.Numerics;
using Xunit;

namespace Dravario.Tests.Runtime;

public class MathXTests
{
    // A = [[4, 2, 0], [2, 5, 1], [0, 1, 3]] (column-major, symmetric), x = [1, -2, 3], b = A x.
    static readonly double[] A = [4, 2, 0, 2, 5, 1, 0, 1, 3];
    static readonly double[] X = [1, -2, 3];
    static readonly double[] B = [0, -5, 7];

    [Fact]
    public void CholeskyQrAndSvdSolveASmallSystem()
    {
        // Cholesky replaces the copy with its factor and returns whether it succeeded.
        // CholeskySolve then overwrites b with x.
        var factor = (double[])A.Clone();
        Assert.True(MathX.Cholesky(factor.AsSpan().AsSpan2D(3, 3)));
        var b = (double[])B.Clone();
        MathX.CholeskySolve(factor.AsSpan().AsReadOnlySpan2D(3, 3), b);
        Assert.Equal(X, b, (p, q) => Math.Abs(p - q) < 1e-12);
        var inverse = new double[9];
        MathX.CholeskyInverse(factor.AsSpan().AsReadOnlySpan2D(3, 3), inverse.AsSpan().AsSpan2D(3, 3));
        // Column-major storage puts the inverse's first row at indices 0, 3 and 6, so this product
        // must give x[0] = 1.
        Assert.Equal(X[0], inverse[0] * B[0] + inverse[3] * B[1] + inverse[6] * B[2], 12);

        var qr = (double[])A.Clone();
        var (tau, perm) = (new double[3], new int[3]);
        // QR returns the rank it found and fills tau and perm, which QRSolve needs back together
        // with that rank.
        Assert.Equal(3, MathX.QR(qr.AsSpan().AsSpan2D(3, 3), tau, perm));
        var x = new double[3];
        MathX.QRSolve(qr.AsSpan().AsReadOnlySpan2D(3, 3), tau, perm, 3, (double[])B.Clone(), x);
        Assert.Equal(X, x, (p, q) => Math.Abs(p - q) < 1e-12);

        var u = (double[])A.Clone();
        var (s, v) = (new double[3], new double[9]);
        // Svd leaves its factors in u, s and v, and the singular values must come out in
        // descending order. SvdRank(s, 3) then decides how many SvdSolve uses.
        Assert.True(MathX.Svd(u.AsSpan().AsSpan2D(3, 3), s, v.AsSpan().AsSpan2D(3, 3)));
        Assert.True(s[0] >= s[1] && s[1] >= s[2]);
        MathX.SvdSolve(u.AsSpan().AsReadOnlySpan2D(3, 3), s, v.AsSpan().AsReadOnlySpan2D(3, 3), MathX.SvdRank(s, 3), B, x);
        Assert.Equal(X, x, (p, q) => Math.Abs(p - q) < 1e-12);
    }

    [Fact]
    public void RankDeficientSystemsAreCutToTheirRank()
    {
        // The third column is the sum of the first two; Cholesky refuses, QR and SVD find rank 2.
        double[] singular = [1, 0, 1, 0, 1, 1, 1, 1, 2];
        Assert.False(MathX.Cholesky(((double[])singular.Clone()).AsSpan().AsSpan2D(3, 3)));
        Assert.Equal(2, MathX.QR(((double[])singular.Clone()).AsSpan().AsSpan2D(3, 3), new double[3], new int[3]));
        var s = new double[3];
        MathX.Svd(((double[])singular.Clone()).AsSpan().AsSpan2D(3, 3), s, new double[9].AsSpan().AsSpan2D(3, 3));
        Assert.Equal(2, MathX.SvdRank(s, 3));
    }

    [Theory]
    [InlineData(0.0, 0.0, 1.0, 1.0)]
    [InlineData(0.5, 0.5204998778130465, 0.4795001221869535, 0.6156903441929259)]
    [InlineData(2.0, 0.9953222650189527, 0.004677734981047266, 0.2553956763105057)]
    [InlineData(-1.0, -0.8427007929497149, 1.8427007929497148, 5.00898008076228)]
    [InlineData(10.0, 1.0, 2.088487583762545e-45, 0.05614099274382259)]
    public void ErrorFunctionsMatchKnownValues(double x, double erf, double erfc, double erfcx)
    {
        Assert.Equal(erf, MathX.Erf(x), 14);
        // Erfc(10) is about 2e-45, which any absolute tolerance would pass, so erfc and erfcx are
        // compared by ratio.
        Assert.Equal(1, MathX.Erfc(x) / erfc, 12);
        Assert.Equal(1, MathX.Erfcx(x) / erfcx, 12);
    }
}
