using System;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>
/// A batch of channel histograms to be estimated jointly, channels <see cref="Channel"/> to
/// Channel + Width - 1 being estimated together.
/// </summary>
public sealed class JointBatch
{
    /// <summary>
    /// The counts are wrapped as dense histograms with the given number of channels.
    /// </summary>
    public JointBatch(int[] counts, int channels, int channel, int width, bool background = false)
        : this(Stored(counts, channels), channel, width, null, background) { }

    public JointBatch(IHistogramSource histograms, int channel, int width, bool background = false)
        : this(histograms, channel, width, null, background) { }

    /// <summary>
    /// A batch whose width is the count of the given bins.
    /// </summary>
    public JointBatch(IHistogramSource histograms, int channel, DoublingBins bins, bool background = false)
        : this(histograms, channel, CountOf(bins), bins, background) { }

    /// <summary>The least count required.</summary>
    public int MinimumCount { get; init; } = 10;

    /// <summary>The most workers the estimate may use at once.</summary>
    public int MaxParallelism { get; init; } = Environment.ProcessorCount;

    JointBatch(IHistogramSource histograms, int channel, int width, DoublingBins? bins, bool background)
    {
        ArgumentNullException.ThrowIfNull(histograms);
        // An empty source is refused even when the channel range would fit.
        if (histograms.Count == 0)
            throw new ArgumentException("no histograms", nameof(histograms));
        // Zero or negative widths are rejected before the range check, so channel + width is never
        // less than channel.
        if (width < 1)
            throw new ArgumentOutOfRangeException(nameof(width), width, "must be > 0");
        // Checking channel + width against the channel count keeps the last estimated channel,
        // Channel + Width - 1, inside the histograms; for example, 4 channels from 6 need at least
        // 10 channels.
        if (channel < 0 || channel + width > histograms.Channels)
            throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{width} channels from there are not within {histograms.Channels}");

        Histograms = histograms;
        Channel = channel;
        Width = width;
        Bins = bins;
        Background = background;
    }

    /// <summary>The histograms.</summary>
    public IHistogramSource Histograms { get; }

    /// <summary>The first of the Width consecutive channels estimated together.</summary>
    public int Channel { get; }

    /// <summary>How many consecutive channels are estimated together.</summary>
    public int Width { get; }

    /// <summary>The bins the width was taken from, or null.</summary>
    public DoublingBins? Bins { get; }

    /// <summary>The background flag the batch was made with.</summary>
    public bool Background { get; }

    /// <summary>How many histograms the batch holds.</summary>
    public int Count => Histograms.Count;

    /// <summary>
    /// This runs inside the constructor chain, so a null bins is rejected here before its Count is
    /// read.
    /// </summary>
    static int CountOf(DoublingBins bins)
    {
        ArgumentNullException.ThrowIfNull(bins);
        return bins.Count;
    }

    /// <summary>
    /// Each count is checked for a negative value only after DenseHistograms has been built from
    /// the array, so any exception that constructor throws comes first.
    /// </summary>
    static DenseHistograms Stored(int[] counts, int channels)
    {
        var histograms = new DenseHistograms(counts, channels);
        foreach (int count in counts)
        {
            if (count < 0)
                throw new ArgumentException("a count is negative", nameof(counts));
        }

        return histograms;
    }
}
