/*
 * Checks the interpolators. Interpolators.Create1P builds a function of x from unsorted points for
 * every SplineMethod. Spline works on evenly spaced values and is evaluated by segment index and
 * fraction. A step function shows the natural spline overshooting unless its monotone flag is set,
 * while Fritsch–Carlson stays within bounds. Bad points or a NaN query throw ArgumentException.
 */
using Dravario.Runtime.Numerics;
using Xunit;

namespace Dravario.Tests.Runtime;

public class NumericsTests
{
    [Theory]
    [InlineData(SplineMethod.Natural)]
    [InlineData(SplineMethod.Parabolic)]
    [InlineData(SplineMethod.ForthOrder)]
    [InlineData(SplineMethod.FritschCarlson)]
    [InlineData(SplineMethod.Linear)]
    public void EverySplinePassesThroughItsPoints(SplineMethod method)
    {
        // x is unsorted and y is x². Every method must reproduce each knot.
        double[] x = [3, 0, 1, 2, 5], y = [9, 0, 1, 4, 25];
        var f = Interpolators.Create1P(x, y, method);
        for (var i = 0; i < x.Length; i++)
            Assert.Equal(y[i], f(x[i]), 12);
    }

    [Fact]
    public void SplinesFollowTheirEndRules()
    {
        // A cubic's values: the fourth-order ends reproduce it exactly, others only nearly.
        double[] cubic = [.. Enumerable.Range(0, 6).Select(i => (double)i * i * i)];
        // Segment 2 at fraction 0.5 is x = 2.5, which gives 15.625. Segment 0 at 0.5 gives 0.5³ =
        // 0.125.
        Assert.Equal(2.5 * 2.5 * 2.5, new Spline(cubic, SplineMethod.ForthOrder, false).Evaluate(2, 0.5, true), 9);
        Assert.Equal(0.125, new Spline(cubic, SplineMethod.ForthOrder, false).Evaluate(0, 0.5, false), 9);
        // Natural ends have no curvature: a parabola's first segment comes out straighter than it.
        double[] parabola = [0, 1, 4, 9, 16];
        // The parabola's true value at 0.5 is 0.25. The natural end misses it in the third
        // decimal, while the parabolic end hits it.
        Assert.NotEqual(0.25, new Spline(parabola, SplineMethod.Natural, false).Evaluate(0, 0.5, true), 3);
        Assert.Equal(0.25, new Spline(parabola, SplineMethod.Parabolic, false).Evaluate(0, 0.5, true), 9);
        // The points lie on y = x, so 2.5 inside the knots and 7 beyond the last come back
        // unchanged.
        Assert.Equal(2.5, Interpolators.Create1P([0, 2, 5], [0, 2, 5])(2.5), 12);
        Assert.Equal(7, Interpolators.Create1P([0, 2, 5], [0, 2, 5])(7), 12);
    }

    [Fact]
    public void MonotoneSplinesDoNotOvershoot()
    {
        double[] step = [0, 0, 0, 1, 1, 1];
        var natural = new Spline(step, SplineMethod.Natural, false);
        // k / 10 is the segment (0..4) and k % 10 / 10.0 the fraction. At least one sample leaves
        // [0, 1].
        Assert.Contains(Enumerable.Range(0, 50), k => natural.Evaluate(k / 10, k % 10 / 10.0, true) is < 0 or > 1);
        foreach (var spline in new[] { new Spline(step, SplineMethod.Natural, true), new Spline(step, SplineMethod.FritschCarlson, false) })
        {
            // k = 50 gives segment 4 at fraction 1.0, the right end, so all 51 samples stay inside
            // the five segments.
            var values = Enumerable.Range(0, 51).Select(k => spline.Evaluate(Math.Min(k / 10, 4), k / 10.0 - Math.Min(k / 10, 4), true)).ToArray();
            Assert.All(values.Zip(values.Skip(1)), pair => Assert.True(pair.Second >= pair.First - 1e-12));
            // An empty range pins the minimum to exactly 0 and the maximum to exactly 1.
            Assert.InRange(values.Min(), 0, 0);
            Assert.InRange(values.Max(), 1, 1);
        }
    }

    [Fact]
    public void InterpolatorsRejectBadPoints()
    {
        // In order: mismatched lengths, a single point, a NaN x, a duplicate x, and a NaN query.
        Assert.Throws<ArgumentException>(() => Interpolators.Create1P([0, 1], [0]));
        Assert.Throws<ArgumentException>(() => Interpolators.Create1P([0], [0]));
        Assert.Throws<ArgumentException>(() => Interpolators.Create1P([0, double.NaN], [0, 1]));
        Assert.Throws<ArgumentException>(() => Interpolators.Create1P([1, 1], [0, 1]));
        Assert.Throws<ArgumentException>(() => Interpolators.Create1P([0, 1], [0, 1])(double.NaN));
    }
}
