/*
 * Builds one histogram of a frozen Sorted2D's values for any of its 2D bins on request. The bin's
 * values are the run between two neighbouring offsets; the axis puts each value in a channel, and
 * only the requested window of channels is counted. Nothing is cached, so each CopyTo scans that
 * bin's run again.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Dravario.Runtime;
using Dravario.Runtime.BinAxes;
using Dravario.Runtime.Histogram;

namespace Dravario.Runtime.Collections;

/// <summary>
/// The 2D-binned counterpart of <see cref="Sorted1DHistograms{T}"/>: one histogram per 2D bin,
/// of its values binned into channels on the axis. A bin's values are one contiguous run.
/// </summary>
public sealed class Sorted2DHistograms<T> : IHistogramSource where T : IBinaryInteger<T>
{
    private readonly Sorted2D<T> _sorted;
    private readonly BinAxis _axis;

    public Sorted2DHistograms(Sorted2D<T> sorted, BinAxis axis)
    {
        ArgumentNullException.ThrowIfNull(sorted);
        if (!sorted.IsFrozen) throw new InvalidOperationException("Values must be frozen.");
        _sorted = sorted;
        _axis = axis;
    }

    public int Count => _sorted.XBins * _sorted.YBins;
    public int Channels => _axis.BinCount;

    public void CopyTo(int histogram, int channel, Span<int> destination)
    {
        if ((uint)histogram >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(histogram), histogram, $"not one of {Count}");
        // The window must lie within the channels. For example, with 10 channels and a destination
        // of 4, channel may be 0 to 6.
        if (channel < 0 || channel > Channels - destination.Length) throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{destination.Length} from there is past {Channels} channels");

        destination.Clear();
        ReadOnlySpan<int> offsets = _sorted.Offsets.ReadOnlySpan;
        ReadOnlySpan<T> values = _sorted.Values.ReadOnlySpan;
        values = values.Slice(offsets[histogram], offsets[histogram + 1] - offsets[histogram]);
        foreach (T value in values)
        {
            // Subtracting channel moves the window's start to index 0. The unsigned compare below
            // then drops values falling before or past the window.
            int bin = _axis.FindBin(int.CreateSaturating(value)) - channel;
            if ((uint)bin < (uint)destination.Length) ++destination[bin];
        }
    }
}
