/*
 * Tests fits over a grid of lifetimes and fits over many pixels at once. The lognormal and
 * spectrum fits work on a basis of decay curves, one per grid lifetime, built by ExpTailFit.Basis.
 * The batch tests make pixels from a two-lifetime basis with random amplitudes through Pixels,
 * then check a per-pixel amplitude map, a joint fit that shares its lifetimes across all pixels,
 * and that an already-cancelled token stops each kind of fit.
 */
using Dravario.Gauss;
using Dravario.Runtime;
using Xunit;

namespace Dravario.Tests.Gauss;

public class SpectrumAndBatchTests
{
    [Fact]
    public void LognormalFitRecoversTheDistribution()
    {
        var grid = LifetimeSpectrumFit.Grid(2, 200, 60);
        var basis = ExpTailFit.Basis(grid, 300);
        // The checks read amplitude 50000, lifetime 20 and width 0.3 from this vector.
        double[] truth = [2, 50000, 20, 0.3];
        var model = new double[300];
        LognormalFit.Model(truth, basis, grid, model);
        var counts = Draw.Poisson(model, 11);

        // The distribution starts at lifetime 12 and width 0.5.
        var fit = LognormalFit.Fit(counts, basis, grid, [12, 0.5], LognormalFit.DefaultBounds(grid, 1));

        Assert.Equal(Termination.Converged, fit.Termination);
        Draw.Near(20, fit.Lifetime(0), fit.LifetimeError(0), "lifetime");
        Draw.Near(0.3, fit.Width(0), fit.WidthError(0), "width");
        Draw.Near(50000, fit.Amplitude(0), fit.AmplitudeError(0), "amplitude");
    }

    [Fact]
    public void LifetimeSpectrumFindsBothPeaks()
    {
        var grid = LifetimeSpectrumFit.Grid(1, 300, 40);
        var basis = ExpTailFit.Basis(grid, 400);
        var model = new double[400];
        // Two components of equal amplitude, 30000 each, with lifetimes 5 and 60 over a background
        // of 3, so each peak should carry about half of the decay.
        ExpTailFit.Model([3, 30000, 30000, 5, 60], model);
        var counts = Draw.Poisson(model, 12);

        var fit = LifetimeSpectrumFit.Fit(counts, basis, grid);

        Assert.Equal(Termination.Converged, fit.Termination);
        // Peaks with less than a tenth of the decay are dropped, and exactly two must remain, the
        // short one first.
        var peaks = fit.Peaks().Where(p => p.Fraction > 0.1).ToArray();
        Assert.Equal(2, peaks.Length);
        Draw.Near(5, peaks[0].Lifetime, peaks[0].LifetimeError, "short peak");
        Draw.Near(60, peaks[1].Lifetime, peaks[1].LifetimeError, "long peak");
        Draw.Near(0.5, peaks[0].Fraction, peaks[0].FractionError, "fraction");
    }

    /// <summary>
    /// Each pixel's amplitudes are drawn uniformly from 1000 to 4000, one per lifetime. Its
    /// expected curve is the amplitude-weighted sum of the basis rows, and its Poisson counts are
    /// copied to offset i × channels. The true amplitudes come back pixel by pixel, so pixel i's
    /// amplitude k sits at i × lifetimes + k.
    /// </summary>
    static (int[] Counts, double[] Amplitudes) Pixels(int pixels, int channels, double[] lifetimes, int seed)
    {
        var basis = ExpTailFit.Basis(lifetimes, channels);
        var random = new Random(seed);
        var counts = new int[pixels * channels];
        var amplitudes = new double[pixels * lifetimes.Length];
        var mean = new double[channels];
        for (int i = 0; i < pixels; i++)
        {
            // The mean buffer is shared by all pixels, so it is cleared before each one is summed.
            mean.AsSpan().Clear();
            for (int k = 0; k < lifetimes.Length; k++)
            {
                double a = amplitudes[i * lifetimes.Length + k] = 1000 + 3000 * random.NextDouble();
                for (int c = 0; c < channels; c++) mean[c] += a * basis[k, c];
            }
            // Every pixel gets its own seed, offset by one so that no pixel draws from the same
            // seed as the amplitude generator.
            Draw.Poisson(mean, seed + i + 1).CopyTo(counts, i * channels);
        }
        return (counts, amplitudes);
    }

    [Fact]
    public void AmplitudeMapRecoversEveryPixelAndSkipsTheEmpty()
    {
        double[] lifetimes = [8, 40];
        var (counts, truth) = Pixels(64, 128, lifetimes, 20);
        // The last pixel is all but empty.
        counts.AsSpan(63 * 128, 128).Clear();
        // Three counts in a single channel are too few to fit, so this pixel must come back
        // TooFewCounts with a NaN error.
        counts[63 * 128] = 3;
        var batch = new AmplitudeMapBatch(counts, 128, 0, ExpTailFit.Basis(lifetimes, 128)) { MaxParallelism = 2 };

        var map = AmplitudeMap.Run(batch);

        Assert.False(map.Cancelled);
        Assert.Equal(Termination.TooFewCounts, map[63].Termination);
        Assert.True(double.IsNaN(map[63].Error(0)));
        for (int i = 0; i < 63; i++)
            for (int k = 0; k < 2; k++)
                Draw.Near(truth[2 * i + k], map[i].Amplitude(k), map[i].Error(k), $"pixel {i} amplitude {k}");
    }

    [Fact]
    public void JointFitSharesTheLifetimesAcrossPixels()
    {
        double[] lifetimes = [8, 40];
        var (counts, _) = Pixels(40, 128, lifetimes, 30);
        var batch = new JointBatch(counts, 128, 0, 128) { MaxParallelism = 2 };

        // The shared lifetimes start at 5 and 25, away from the true 8 and 40, inside a box of 1
        // to 100.
        var fit = ExpTailJointFit.Run(batch, [5, 25], new Bounds([1, 1], [100, 100]));

        Assert.Equal(Termination.Converged, fit.Termination);
        for (int k = 0; k < 2; k++) Draw.Near(lifetimes[k], fit.Lifetime(k), fit.LifetimeError(k), $"lifetime {k}");
        // Every one of the 40 pixels has to be counted as done.
        Assert.Equal(40, fit.Map.Done);
    }

    [Fact]
    public async Task CancellationStopsFitsAndSkipsBatches()
    {
        double[] lifetimes = [8, 40];
        var (counts, _) = Pixels(4, 64, lifetimes, 40);
        // The token is cancelled before any fit starts.
        var cancelled = new CancellationToken(true);

        var map = await AmplitudeMap.RunAsync(new AmplitudeMapBatch(counts, 64, 0, ExpTailFit.Basis(lifetimes, 64)), ct: cancelled);
        Assert.True(map.Cancelled);
        // No pixel is fitted: the map reports cancellation and marks each outcome Skipped.
        Assert.All(map.Outcomes, o => Assert.Equal(Termination.Skipped, o.Termination));

        var joint = ExpTailJointFit.Run(new JointBatch(counts, 64, 0, 64), [5, 25], new Bounds([1, 1], [100, 100]), ct: cancelled);
        // The joint fit and the single fit below both report Stopped instead of throwing.
        Assert.Equal(Termination.Stopped, joint.Termination);

        var gauss = new double[64];
        GaussianFit.Model(30, 4, 5000, gauss);
        var fit = GaussianFit.Fit(Draw.Poisson(gauss, 41), ct: cancelled);
        Assert.Equal(Termination.Stopped, fit.Termination);
    }
}
