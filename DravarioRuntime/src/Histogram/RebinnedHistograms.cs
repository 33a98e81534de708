using System;
using System.Numerics;

using Dravario.Runtime;

namespace Dravario.Runtime.Histogram
{
    /// <summary>
    /// A rebinning view over another histogram source: the source's channels from <see cref="First"/> on are each
    /// mapped to a bin, and their counts are summed per bin into the view's <see cref="Channels"/>.
    /// </summary>
    public sealed class RebinnedHistograms : IHistogramSource
    {
        private readonly int[] _binOf;

        /// <param name="source">The histograms to rebin.</param>
        /// <param name="first">The first source channel that is rebinned.</param>
        /// <param name="binOf">The relabelling: entry i is the bin source channel <c>first + i</c> lands in, such as a
        /// <see cref="DoublingBins.Table"/>.</param>
        /// <param name="bins">The new layout's bin count.</param>
        public RebinnedHistograms(IHistogramSource source, int first, ReadOnlySpan<int> binOf, int bins)
        {
            ArgumentNullException.ThrowIfNull(source);
            if (binOf.Length == 0)
                throw new ArgumentException("no channels", nameof(binOf));
            if (bins < 1)
                throw new ArgumentOutOfRangeException(nameof(bins), bins, "must be > 0");
            // This is written as first > Channels - length rather than first + length > Channels,
            // which keeps the check from overflowing int.
            if (first < 0 || first > source.Channels - binOf.Length)
                throw new ArgumentOutOfRangeException(nameof(first), first, $"{binOf.Length} channels from there are not within {source.Channels}");
            // Each mapping entry is checked here once, so CopyTo can index rebinned[b] with no
            // further test.
            foreach (int b in binOf)
                if ((uint)b >= (uint)bins)
                    throw new ArgumentException($"a channel's bin {b} is not one of {bins}", nameof(binOf));
            Source = source;
            First = first;
            // The mapping is copied, so the caller's span may change or go away after
            // construction.
            _binOf = binOf.ToArray();
            Channels = bins;
        }

        /// <summary>The histograms rebinned.</summary>
        public IHistogramSource Source { get; }

        /// <summary>The first source channel that is rebinned.</summary>
        public int First { get; }

        /// <summary>The number of histograms, the source's own.</summary>
        public int Count => Source.Count;

        /// <summary>The new layout's bin count.</summary>
        public int Channels { get; }

        public void CopyTo(int histogram, int channel, Span<int> destination)
        {
            // The unsigned compare rejects a negative channel and any window running past the last
            // bin; an empty destination at channel == Channels is allowed.
            if ((uint)channel > (uint)(Channels - destination.Length))
                throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{destination.Length} from there is past {Channels} bins");
            int source = _binOf.Length, binCount = Channels;
            // Buffers of up to 8192 ints go on the stack, and larger ones fall back to the heap to
            // avoid a stack overflow.
            Span<int> raw = source <= 8192 ? stackalloc int[source] : new int[source];
            Source.CopyTo(histogram, First, raw);
            Span<int> rebinned = binCount <= 8192 ? stackalloc int[binCount] : new int[binCount];
            // The stackalloc memory is cleared before it is used as running sums.
            rebinned.Clear();
            for (int c = 0; c < source; ++c)
            {
                int b = _binOf[c];
                // Several source channels may map to the same bin, so counts add up here, and an
                // int overflow throws rather than wrapping.
                rebinned[b] = checked(rebinned[b] + raw[c]);
            }
            // Every bin is summed even when only a slice is asked for, because any source channel
            // may feed any bin.
            rebinned.Slice(channel, destination.Length).CopyTo(destination);
        }
    }
}
