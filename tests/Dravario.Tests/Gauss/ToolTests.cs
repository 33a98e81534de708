/*
 * Tests numerical tools on synthetic data with fixed seeds. The cases are linear least squares
 * with each solver, its robust variant against outliers, and a design with a repeated column.
 * Phasors are made from periodic decays for time zero, calibration, background removal, mixture
 * fractions and a two-lifetime line fit over a cloud of pixels. Bayesian blocks are run on a rate
 * step, a small tanh network is trained on two threads, and bad bounds, guesses and data must be
 * refused.
 */
using System.Numerics;
using Dravario.Gauss;
using Dravario.Runtime;
using Dravario.Runtime.Collections;
using Xunit;

namespace Dravario.Tests.Gauss;

public class ToolTests
{
    [Fact]
    public void LinearLeastSquaresAgreeAcrossMethodsAndTheRobustFitIgnoresOutliers()
    {
        var random = new Random(50);
        var x = Enumerable.Range(0, 60).Select(i => i / 10.0).ToArray();
        // The quadratic 1 + 2x − 0.5x² over x from 0 to 5.9, with uniform noise of at most ±0.025.
        var y = x.Select(v => 1 + 2 * v - 0.5 * v * v + 0.05 * (random.NextDouble() - 0.5)).ToArray();
        double[] truth = [1, 2, -0.5];
        foreach (var method in new[] { LeastSquaresMethod.Qr, LeastSquaresMethod.Svd, LeastSquaresMethod.NormalEquations })
        {
            var c = LinearLeastSquares.FitPolynomial(x, y, 2, PolynomialBasis.Monomial, method);
            // Every solver must reach all three coefficients within 0.02.
            Assert.Equal(truth, c, (p, q) => Math.Abs(p - q) < 0.02);
        }
        // The outliers add 40 at indices 5, 16, 27, 38 and 49, five points in all.
        for (int i = 5; i < 60; i += 11) y[i] += 40;
        var plain = LinearLeastSquares.FitPolynomial(x, y, 2, PolynomialBasis.Monomial);
        var robust = LinearLeastSquares.FitPolynomialRobust(x, y, 2, PolynomialBasis.Monomial);
        // The plain fit's constant term is pulled more than 1 away from its true value.
        Assert.True(Math.Abs(plain[0] - 1) > 1);
        Assert.Equal(truth, robust, (p, q) => Math.Abs(p - q) < 0.02);

        // A column that repeats another: QR cuts it to zero, the normal equations refuse.
        double[] a = [.. x, .. x, .. Enumerable.Repeat(1.0, 60)];
        var design = a.AsSpan().AsReadOnlySpan2D(60, 3);
        var cut = LinearLeastSquares.Solve(design, y);
        Assert.Contains(0.0, cut);
        Assert.Throws<ArgumentException>(() => LinearLeastSquares.Solve(a.AsSpan().AsReadOnlySpan2D(60, 3), y, LeastSquaresMethod.NormalEquations));
    }

    // One exponential of lifetime tau, periodic over the window, counted from channel `zero` on.
    static double[] Periodic(double tau, double dt, int channels, int zero, double photons)
    {
        var mean = new double[channels];
        double period = channels * dt, sum = 0;
        for (int c = 0; c < channels; c++)
        {
            // The time is counted from channel zero and wraps around the window: with zero at 20,
            // channel 19 lies at (255 + 0.5) × dt. The divisor adds up the decay carried over from
            // all earlier periods.
            double t = ((c - zero + channels) % channels + 0.5) * dt;
            sum += mean[c] = Math.Exp(-t / tau) / (1 - Math.Exp(-period / tau));
        }
        // The channels are scaled so that together they hold the requested number of photons.
        for (int c = 0; c < channels; c++) mean[c] *= photons / sum;
        return mean;
    }

    static Phasor Measure(int[] counts, double step, Complex flat, double background = 0)
    {
        var sums = new double[4];
        // Two sums are asked for and come back as real and imaginary pairs in four slots; the call
        // below that asks for one fills two.
        Sorted2DPhasors.Sum(counts.Select(c => (double)c).ToArray(), 0, step, 2, sums);
        return Phasor.FromSums(counts.Sum(), new Complex(sums[0], sums[1]), new Complex(sums[2], sums[3]), background, flat);
    }

    [Fact]
    public void PhasorFromSumsAndCalibrationGiveTheLifetime()
    {
        const int channels = 256;
        // One full turn of omega spans the window of 256 × 0.05 = 12.8, so step, the phase per
        // channel, is 2π / 256.
        double dt = 0.05, omega = 2 * Math.PI / (channels * dt), step = omega * dt;
        var counts = Draw.Poisson(Periodic(2, dt, channels, 20, 200000), 60);

        // Time zero sits at the steepest rise; the calibration turns the phasor back by it.
        double zero = Phasor.TimeZero(counts);
        // The decay was made to start at channel 20, so time zero must be found within half a
        // channel of it.
        Assert.InRange(zero, 19.5, 20.5);
        var raw = Measure(counts, step, Complex.Zero);
        // The calibration turns the phasor back by the phase of 20 channels, 20 × step, with a
        // modulation of 1.
        var p = raw.Calibrate(Phasor.Calibration(Complex.FromPolarCoordinates(1, 20 * step), 1));
        Draw.Near(2, p.PhaseLifetime(omega), p.PhaseLifetimeError(omega), "phase lifetime");
        Draw.Near(2, p.ModulationLifetime(omega), p.ModulationLifetimeError(omega), "modulation lifetime");

        // A flat background, charged and taken out again.
        var flat = Enumerable.Repeat(100.0, channels).ToArray();
        // A flat 100 counts per channel are added, and the counts are drawn with seed 61.
        var withFloor = Draw.Poisson(Periodic(2, dt, channels, 20, 200000).Zip(flat, (a, b) => a + b).ToArray(), 61);
        var sums = new double[2];
        // Sums over an all-ones curve give the flat background's phasor, which is divided by the
        // channel count, while the background total passed in is 100 × 256 = 25600 counts.
        Sorted2DPhasors.Sum(Enumerable.Repeat(1.0, channels).ToArray(), 0, step, 1, sums);
        var q = Measure(withFloor, step, new Complex(sums[0], sums[1]) / channels, 100.0 * channels)
            .Calibrate(Phasor.Calibration(Complex.FromPolarCoordinates(1, 20 * step), 1));
        Draw.Near(2, q.PhaseLifetime(omega), q.PhaseLifetimeError(omega), "phase lifetime over a floor");
    }

    [Fact]
    public void PhasorFractionsSplitAMixture()
    {
        double[] lifetimes = [1, 4], omegas = [0.5, 1.0];
        var harmonics = omegas.Select(w =>
        {
            // A mixture of 0.3 of lifetime 1 and 0.7 of lifetime 4, using the single-exponential
            // phasor 1 / (1 − iωτ) at each of the two frequencies.
            var p = 0.3 / new Complex(1, -w * 1) + 0.7 / new Complex(1, -w * 4);
            return new Phasor(p.Real, p.Imaginary, 0, 0, 0, 1000);
        }).ToArray();
        var fractions = new double[2];
        new PhasorFractions(lifetimes, omegas).Solve(harmonics, fractions, new double[2], false);
        // The phasors are exact with no noise, so the fractions must match to 1e-10.
        Assert.Equal([0.3, 0.7], fractions, (a, b) => Math.Abs(a - b) < 1e-10);
    }

    [Fact]
    public void PhasorLineFitFindsBothLifetimesOfACloud()
    {
        const int channels = 256;
        double dt = 0.05, omega = 2 * Math.PI / (channels * dt), step = omega * dt;
        // Both decays start at channel 0 and hold a single photon, so they serve as shapes to be
        // mixed.
        var shortDecay = Periodic(1, dt, channels, 0, 1);
        var longDecay = Periodic(4, dt, channels, 0, 1);
        var random = new Random(70);
        var cloud = new Phasor[150];
        var mean = new double[channels];
        for (int i = 0; i < cloud.Length; i++)
        {
            // The short fraction of each pixel lies between 0.1 and 0.9, and each pixel holds 3000
            // photons.
            double f = 0.1 + 0.8 * random.NextDouble();
            for (int c = 0; c < channels; c++) mean[c] = 3000 * (f * shortDecay[c] + (1 - f) * longDecay[c]);
            cloud[i] = Measure(Draw.Poisson(mean, 100 + i), step, Complex.Zero);
        }

        var (t1, t2) = PhasorLineFit.Guess(cloud, omega);
        var fit = PhasorLineFit.Fit(cloud, omega, t1, t2, null, default);

        Assert.Equal(Termination.Converged, fit.Termination);
        Assert.Equal(150, fit.Points);
        Draw.Near(1, fit.Lifetime(0), fit.LifetimeError(0), "short lifetime");
        Draw.Near(4, fit.Lifetime(1), fit.LifetimeError(1), "long lifetime");
        // Chi-square per degree of freedom, with two fitted lifetimes, has to fall between 0.6 and
        // 1.5.
        Assert.InRange(fit.ChiSquare / (fit.Points - 2), 0.6, 1.5);
        // Two identical points do not fix a line, so the guess is refused.
        Assert.Throws<ArgumentException>(() => PhasorLineFit.Guess([cloud[0], cloud[0]], omega));
    }

    [Fact]
    public void BayesianBlocksFindTheBurst()
    {
        // The rate is 2 for 100 channels, 40 for the next 50 and 2 again for 100, which makes 250
        // channels.
        var rate = Enumerable.Repeat(2.0, 100).Concat(Enumerable.Repeat(40.0, 50)).Concat(Enumerable.Repeat(2.0, 100)).ToArray();
        var counts = Draw.Poisson(rate, 80);

        var blocks = BayesianBlocks.Partition(counts, 0.01);

        Assert.Equal(3, blocks.Count);
        // The burst block must start and end within two channels of 100 and 150.
        Assert.InRange(blocks.Start(1), 98, 102);
        Assert.InRange(blocks.End(1), 148, 152);
        Assert.Equal(counts.Sum(), Enumerable.Range(0, 3).Sum(k => blocks.Counts(k)));
        // The block widths must add up to all 250 channels, just as the block counts add up to the
        // total.
        Assert.Equal(250, Enumerable.Range(0, 3).Sum(blocks.Width));
    }

    [Fact]
    public void TanhinatorLearnsACurveOnTwoThreads()
    {
        // 600 points from −3 to 2.99 in steps of 0.01, with sin as the target.
        var x = Enumerable.Range(0, 600).Select(i => -3 + i / 100.0).ToArray();
        var y = x.Select(Math.Sin).ToArray();
        int[] layers = [1, 6];
        var weights = new double[Tanhinator.WeightCount(layers)];
        var random = new Random(90);
        // The starting weights come from seed 90, spread uniformly in ±0.5.
        for (int i = 0; i < weights.Length; i++) weights[i] = random.NextDouble() - 0.5;

        var outcome = TanhinatorTrainer.Train(layers, weights, x.AsSpan().AsReadOnlySpan2D(1, 600), y,
            TanhinatorTrainer.Options with { Threads = 2 });

        Assert.NotEqual(Termination.Failure, outcome.Termination);
        // Training must cut the cost below a thousandth of its starting value.
        Assert.True(outcome.FinalCost < 1e-3 * outcome.InitialCost, $"{outcome}");
    }

    [Fact]
    public void BadBoundsAndEmptyDataAreRefused()
    {
        // A lower bound above the upper bound is refused.
        Assert.Throws<ArgumentException>(() => new Bounds([2], [1]));
        var counts = new int[50];
        // With every count zero there is nothing to fit; channel 3 is then given 40 counts so that
        // the refusals after it come from the arguments alone.
        Assert.Throws<ArgumentException>(() => ExpTailFit.Fit([], counts, [10], new Bounds([1], [100])));
        counts[3] = 40;
        // A guess outside its box, a negative background floor, and σ allowed below zero.
        Assert.Throws<ArgumentException>(() => ExpTailFit.Fit([], counts, [200], new Bounds([1], [100])));
        Assert.Throws<ArgumentException>(() => new ExpTailFit().Run([], counts, [10], new Bounds([1], [100]), null, default, new Bounds([-1], [5])));
        Assert.Throws<ArgumentException>(() => GaussianFit.Fit(counts, bounds: new Bounds([0, -1], [50, 10])));
        // A basis with the same lifetime twice is refused.
        Assert.Throws<ArgumentException>(() => ExpTailFit.Basis([5, 5], 10));
    }
}
