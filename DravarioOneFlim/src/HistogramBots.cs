using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>Quantiles of a histogram whose bins split [from, to) evenly.</summary>
public static class Percentiles
{
    /// <summary>
    /// The value below which the share <paramref name="q"/> of the counts lies: interpolated
    /// within its bin, or the bin's start when <paramref name="floor"/> is set. Without counts,
    /// the same share of the range.
    /// </summary>
    public static double Value(long[] counts, double from, double to, double q, bool floor)
    {
        double width = (to - from) / counts.Length;
        long total = 0;
        foreach (long count in counts) total += count;
        if (total == 0) return from + q * (to - from);

        // Empty bins are passed over, so a share of 0 lands on the first bin that holds counts.
        double target = q * total, below = 0;
        for (int k = 0; k < counts.Length; k++)
        {
            if (counts[k] == 0) continue;
            if (below + counts[k] >= target)
                return from + (k + (floor ? 0 : (target - below) / counts[k])) * width;
            below += counts[k];
        }
        return to;
    }

    /// <summary>The histogram with its automatic range at the quantiles <paramref name="lo"/>
    /// and <paramref name="hi"/>.</summary>
    public static Histogram Of(long[] counts, double from, double to, double lo, double hi) =>
        new(from, to, counts, Value(counts, from, to, lo, false), Value(counts, from, to, hi, false));
}

/// <summary>
/// The histogram of the pixels' photon counts, pixels without photons left out, one bin per
/// count up to 512 bins; its automatic window runs from zero to the 96th percentile.
/// </summary>
public sealed class PhotonsHistogramBot : Bot
{
    public readonly Input<PhotonImage?> Image;
    public readonly Output<Histogram?> Histogram;

    public PhotonsHistogramBot()
    {
        Image = AddInput<PhotonImage?>("image");
        Histogram = AddOutput<Histogram?>("histogram");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Histogram.Set(Image.Value is { } image ? Of(image) : null);
        return Task.CompletedTask;
    }

    private static Histogram Of(PhotonImage image)
    {
        int max = 0;
        foreach (int photons in image.Photons)
            if (photons > max) max = photons;

        // As for the amplitude tiles: the top is at least 1, at most 512 bins.
        int hi = Math.Max(1, max);
        int length = Math.Min(hi + 1, 512);
        var counts = new long[length];
        foreach (int photons in image.Photons)
            if (photons > 0) counts[Math.Min(length - 1, (int)((long)photons * length / (hi + 1)))]++;

        return new Histogram(0, hi + 1, counts, 0, Percentiles.Value(counts, 0, hi + 1, 0.96, false));
    }
}

/// <summary>
/// The histogram of the shown lifetimes, each pixel weighted by its photons, over 512 bins from
/// zero to the longest; its automatic window runs from the 2nd to the 98th percentile. Nothing
/// without a finite lifetime.
/// </summary>
public sealed class LifetimeHistogramBot : Bot
{
    private const int Bins = 512;

    public readonly Input<LifetimeImage?> Lifetime;
    public readonly Input<PhotonImage?> Image;
    public readonly Output<Histogram?> Histogram;

    public LifetimeHistogramBot()
    {
        Lifetime = AddInput<LifetimeImage?>("lifetime");
        Image = AddInput<PhotonImage?>("image");
        Histogram = AddOutput<Histogram?>("histogram");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Histogram.Set(Lifetime.Value is { } lifetime ? Of(lifetime, Image.Value) : null);
        return Task.CompletedTask;
    }

    /// <summary>The lifetimes' histogram; a pixel counts once per photon when the image is of
    /// the lifetimes' size, once otherwise.</summary>
    public static Histogram? Of(LifetimeImage lifetime, PhotonImage? image)
    {
        float[] lifetimes = lifetime.Lifetime;
        int[]? photons = image?.Photons.Length == lifetimes.Length ? image.Photons : null;
        float max = 0;
        foreach (float tau in lifetimes)
            if (float.IsFinite(tau) && tau > max) max = tau;
        if (max <= 0) return null;

        var counts = new long[Bins];
        for (int i = 0; i < lifetimes.Length; i++)
            if (float.IsFinite(lifetimes[i]) && lifetimes[i] >= 0)
                counts[Math.Min(Bins - 1, (int)(lifetimes[i] / max * Bins))] += photons?[i] ?? 1;

        return Percentiles.Of(counts, 0, max, 0.02, 0.98);
    }
}
