/*
 * Builds a per-pixel rapid lifetime image from photon arrival channels that are stored per pixel
 * in ascending order. RunBot publishes null while the sorted, preview or decay input is missing,
 * and otherwise calls Quick. Quick splits rows across ParallelRows and binary-searches each
 * pixel's photons for the preview window. It then takes their median or mean channel relative to
 * the window start, converts it to nanoseconds and hands it to QuickLifetime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

public sealed class LifetimeBot : Bot
{
    public readonly Input<Sorted2D<ushort>> Sorted;
    public readonly Input<PreviewWindow> Preview;
    public readonly Input<PooledDecay> Decay;
    public readonly Input<Estimator> Estimator;
    public readonly Output<LifetimeImage> Lifetime;

    public LifetimeBot()
    {
        Sorted = AddInput<Sorted2D<ushort>>("sorted");
        Preview = AddInput<PreviewWindow>("preview");
        Decay = AddInput<PooledDecay>("decay");
        Estimator = AddInput<Estimator>("estimator");
        Lifetime = AddOutput<LifetimeImage>("lifetime", null);
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        var sorted = Sorted.Value;
        var preview = Preview.Value;
        var decay = Decay.Value;

        // Estimator is not part of the null check; any value but Median selects the mean path.
        Lifetime.Set(sorted is null || preview is null || decay is null
            ? null
            : Quick(sorted, preview, decay, Estimator.Value, cancellationToken));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Per-pixel rapid lifetime from the photon times inside the preview window.
    /// </summary>
    public static LifetimeImage Quick(Sorted2D<ushort> sorted, PreviewWindow preview, PooledDecay decay, Estimator estimator, CancellationToken ct = default)
    {
        int width = sorted.XBins, height = sorted.YBins;
        var lifetime = new float[width * height];
        // Pixel i owns values[offsets[i]] up to but not including values[offsets[i + 1]], so
        // offsets needs one more entry than there are pixels.
        var offsets = sorted.Offsets.ArraySegment;
        var values = sorted.Values.ArraySegment;
        double ns = decay.ChannelPicoseconds / 1000.0;
        int from = preview.From, to = preview.To;
        // Window width in nanoseconds: From 10, To 60 and 20 ps channels give 50 × 0.02 = 1 ns.
        double window = (to - from) * ns;
        bool median = estimator == Dravario.One.Flim.Estimator.Median;

        ParallelRows.For(height, width, ct, (first, last) =>
        {
            for (int i = first * width; i < last * width; i++)
            {
                var times = values.AsSpan(offsets[i], offsets[i + 1] - offsets[i]);

                int start = Start(times, from);
                // Counts photons with From ≤ channel < To.
                int count = Start(times, to) - start;

                if (count == 0)
                {
                    // NaN marks pixels with no photons inside the window.
                    lifetime[i] = float.NaN;
                    continue;
                }

                times = times.Slice(start, count);

                // The mean gains 0.5 to sit at channel centres; the median is already interpolated
                // within its channel.
                double t = (median
                    ? Median(times) - from
                    : Mean(times) - from + 0.5) * ns;

                lifetime[i] = (float)(median
                    ? QuickLifetime.FromMedian(t, window)
                    : QuickLifetime.FromMean(t, window));
            }
        });

        return new(width, height, lifetime);
    }

    /// <summary>
    /// Binary search, the first index containing a channel at least as large as <paramref name="channel"/>.
    /// </summary>
    private static int Start(ReadOnlySpan<ushort> times, int channel)
    {
        int min = 0, max = times.Length;

        while (min < max)
        {
            // The unsigned shift keeps the midpoint correct even if min + max overflows int.
            int m = (min + max) >>> 1;

            if (times[m] < channel)
                min = m + 1;
            else
                max = m;
        }

        return min;
    }

    /// <summary>
    /// The median photon time, linearly interpolated within the run of its channel.
    /// </summary>
    private static double Median(ReadOnlySpan<ushort> times)
    {
        int value = times[times.Length / 2];
        int start = Start(times, value);
        int count = Start(times, value + 1) - start;
        // For [3,5,5,5,8], the middle value is 5 with a run at start 1 and count 3, giving 5 +
        // (2.5 − 1) / 3 = 5.5.
        return value + (times.Length / 2.0 - start) / count;
    }

    /// <summary>
    /// The mean photon time.
    /// </summary>
    private static double Mean(ReadOnlySpan<ushort> times)
    {
        // A long sum holds many ushort channels without overflowing.
        long sum = 0;

        foreach (ushort time in times)
            sum += time;

        return sum / (double)times.Length;
    }
}
