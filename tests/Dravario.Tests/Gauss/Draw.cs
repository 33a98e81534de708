namespace Dravario.Tests.Gauss;

/// <summary>Poisson counts around a model's expectations, from a fixed seed.</summary>
static class Draw
{
    public static int[] Poisson(ReadOnlySpan<double> mean, int seed)
    {
        var random = new Random(seed);
        var counts = new int[mean.Length];
        for (int i = 0; i < mean.Length; i++) counts[i] = One(random, mean[i]);
        return counts;
    }

    // Knuth's product of uniforms, in pieces of at most 30 so the product never underflows.
    static int One(Random random, double lambda)
    {
        int n = 0;
        for (; lambda > 0; lambda -= 30)
        {
            double limit = Math.Exp(-Math.Min(30, lambda)), p = random.NextDouble();
            while (p > limit) { n++; p *= random.NextDouble(); }
        }
        return n;
    }

    /// <summary>Asserts |value − truth| within four of its reported standard errors.</summary>
    public static void Near(double truth, double value, double error, string what)
    {
        Xunit.Assert.True(error > 0 && double.IsFinite(error), $"{what}: error {error}");
        Xunit.Assert.True(Math.Abs(value - truth) <= 4 * error, $"{what}: {value} ± {error}, made with {truth}");
    }
}
