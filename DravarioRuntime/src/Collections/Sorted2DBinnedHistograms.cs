/*
 * Histograms are built on demand from a frozen Sorted2D: each CopyTo walks that 2D bin's sorted
 * run of values and counts each value in the channel its lookup table gives. Nothing is cached, so
 * repeated calls rescan the run.
 */
using System.Numerics;
using Dravario.Runtime.Histogram;

namespace Dravario.Runtime.Collections;

/// <summary>
/// <see cref="RebinnedHistograms"/> straight from a <see cref="Sorted2D{T}"/>: one histogram per 2D
/// bin, value <c>first + i</c> counted in bin <c>binOf[i]</c>; values outside the mapping are left out.
/// </summary>
public sealed class Sorted2DBinnedHistograms<T> : IHistogramSource where T : IBinaryInteger<T>
{
    private readonly Sorted2D<T> _sorted;
    private readonly int _first;
    private readonly int[] _binOf;

    public Sorted2DBinnedHistograms(Sorted2D<T> sorted, int first, int[] binOf, int bins)
    {
        ArgumentNullException.ThrowIfNull(sorted);
        ArgumentNullException.ThrowIfNull(binOf);
        if (!sorted.IsFrozen) throw new InvalidOperationException("Values must be frozen.");
        if (bins < 1) throw new ArgumentOutOfRangeException(nameof(bins), bins, "must be > 0");
        // Checking each table entry here means any mapped value lands in a channel below Channels.
        foreach (int b in binOf)
            if ((uint)b >= (uint)bins)
                throw new ArgumentException($"a channel's bin {b} is not one of {bins}", nameof(binOf));
        _sorted = sorted;
        _first = first;
        _binOf = binOf;
        Channels = bins;
    }

    public int Count => _sorted.XBins * _sorted.YBins;
    public int Channels { get; }

    public void CopyTo(int histogram, int channel, Span<int> destination)
    {
        if ((uint)histogram >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(histogram), histogram, $"not one of {Count}");
        // The window must fit: with 8 channels and a destination of 3, channel may be 0 to 5; a
        // negative channel wraps to a huge uint and fails too.
        if ((uint)channel > (uint)(Channels - destination.Length)) throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{destination.Length} from there is past {Channels} bins");

        destination.Clear();
        ReadOnlySpan<int> offsets = _sorted.Offsets.ReadOnlySpan;
        ReadOnlySpan<T> values = _sorted.Values.ReadOnlySpan[offsets[histogram]..offsets[histogram + 1]];
        foreach (T value in values)
        {
            // Values above int.MaxValue saturate; the uint compare below also skips values under
            // first, e.g. first 100 gives 99 an index of -1.
            int c = int.CreateSaturating(value) - _first;
            if ((uint)c >= (uint)_binOf.Length) continue;
            // Shifting by channel makes destination a window: with channel 2, bin 5 counts in
            // destination[3], and bins under 2 fall out.
            int bin = _binOf[c] - channel;
            if ((uint)bin < (uint)destination.Length) ++destination[bin];
        }
    }
}
