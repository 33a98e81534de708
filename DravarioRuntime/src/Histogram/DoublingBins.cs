using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Dravario.Runtime;

namespace Dravario.Runtime.Histogram
{
    /// <summary>
    /// A bin layout over a run of channels. After <see cref="Start"/> single-channel bins come bins of
    /// width 1, 2, 4, …, with <see cref="BinsPerWidth"/> bins of each width. The last bin is cut off at
    /// <see cref="Channels"/>, so every channel falls in exactly one bin.
    /// </summary>
    public sealed class DoublingBins
    {
        /// <summary>
        /// Edges: <c>_edge[0] = 0</c>, then one edge per channel up to <c>start</c>, then the doubling edges,
        /// the last of which is <c>Channels</c>. <c>Count = _edge.Length - 1</c>.
        /// </summary>
        private readonly int[] _edge;

        /// <param name="channels">The number of channels this layout collects. Must be &gt; 0.</param>
        /// <param name="binsPerWidth">How many bins of one width come before the width doubles. Must be &gt; 0.</param>
        /// <param name="start">
        /// How many channels from 0 get a bin each before the doubling bins begin. Must be within 0..<paramref name="channels"/>.
        /// </param>
        public DoublingBins(int channels, int binsPerWidth = 16, int start = 0)
        {
            // A layout needs at least one channel, so Count is always at least 1 and the last edge
            // is Channels.
            if (channels < 1)
                throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0");
            if (binsPerWidth < 1)
                throw new ArgumentOutOfRangeException(nameof(binsPerWidth), binsPerWidth, "must be > 0");
            // The unsigned compare rejects a negative start and one past channels in a single
            // test; start == channels means all channels are singles and no doubling bins follow.
            if ((uint)start > (uint)channels)
                throw new ArgumentOutOfRangeException(nameof(start), start, $"not within 0..{channels}");

            Channels = channels;
            BinsPerWidth = binsPerWidth;
            Start = start;

            // Edges are small (a layout is small next to a histogram); build them as a list and
            // hand back an array, which is what the rest of this class indexes.
            var edges = new List<int>(start + 1);
            // This writes edges 0..start, so channels 0..start-1 get one bin each; with start 0
            // this adds only the leading 0.
            for (int c = 0; c <= start; c++)
                edges.Add(c);

            int edge = start;   // the first doubling window begins where the singles end
            int width = 1;      // its width — the narrowest bin the axis gets
            int perWidth = 0;   // how many bins of this width so far; the next doubles the width
            while (edge < channels)
            {
                // The width doubles only when a new bin begins, so each width gets exactly
                // binsPerWidth bins, apart from the last, which may be cut short.
                if (perWidth == binsPerWidth)
                {
                    width *= 2;
                    perWidth = 0;
                }

                // The last bin is cut off at the end of the channels.
                edge = width < channels - edge ? edge + width : channels;
                edges.Add(edge);
                perWidth++;
            }

            // Edges rise strictly, so every Width is at least 1 and the bins tile 0..Channels with
            // no gaps.
            _edge = edges.ToArray();
        }

        /// <summary>The number of channels the layout collects.</summary>
        public int Channels { get; }

        /// <summary>How many bins of one width come before the width doubles.</summary>
        public int BinsPerWidth { get; }

        /// <summary>Channels collecting one bin each, from 0.</summary>
        public int Start { get; }

        /// <summary>The bin count.</summary>
        public int Count => _edge.Length - 1;

        /// <summary>Bin i's lower channel edge; <c>Edge(Count)</c> is <c>Channels</c>.</summary>
        public int Edge(int i) => _edge[i];

        /// <summary>Channels bin <paramref name="bin"/> collects.</summary>
        public int Width(int bin) => _edge[bin + 1] - _edge[bin];

        /// <summary>
        /// Sums a span of channels into bins:
        /// <c>bins[i]</c> is the sum of <c>channels[Edge(i)..Edge(i + 1))</c>.
        /// A bin sum that does not fit an <c>int</c> throws.
        /// </summary>
        public void Rebin(ReadOnlySpan<int> channels, Span<int> bins)
        {
            Check(channels.Length, bins.Length);
            for (int i = 0; i < Count; i++)
            {
                // Summing into a long keeps a bin of many channels from wrapping mid-loop; only
                // the final narrowing is checked.
                long sum = 0;
                for (int c = _edge[i]; c < _edge[i + 1]; c++)
                    sum += channels[c];
                bins[i] = checked((int)sum);
            }
        }

        /// <summary>
        /// This is the double form of the int Rebin; it has no overflow check, and large sums lose
        /// precision instead.
        /// </summary>
        public void Rebin(ReadOnlySpan<double> channels, Span<double> bins)
        {
            Check(channels.Length, bins.Length);
            for (int i = 0; i < Count; i++)
            {
                double sum = 0;
                for (int c = _edge[i]; c < _edge[i + 1]; c++)
                    sum += channels[c];
                bins[i] = sum;
            }
        }

        /// <summary>
        /// Sums each row of <paramref name="channels"/> into the same row of <paramref name="bins"/> —
        /// <see cref="Rebin(ReadOnlySpan{double}, Span{double})"/> for many channel sets at once.
        /// </summary>
        /// <param name="channels">One row per channel set.</param>
        /// <param name="bins">One row per channel set too; each cell is overwritten with its bin's sum over the same row.</param>
        public void Rebin(ReadOnlySpan2D<double> channels, Span2D<double> bins)
        {
            // Rows must match one to one, because each row is rebinned on its own into the same
            // row index.
            if (channels.Rows != bins.Rows)
                throw new ArgumentException($"{bins.Rows} rows for {channels.Rows}", nameof(bins));
            Check(channels.Cols, bins.Cols);
            // Bins form the outer loop and rows the inner one; each cell is written once, so the
            // loop order does not change the result.
            for (int i = 0; i < Count; i++)
                for (int r = 0; r < channels.Rows; r++)
                {
                    double sum = 0;
                    for (int c = _edge[i]; c < _edge[i + 1]; c++)
                        sum += channels[r, c];
                    bins[r, i] = sum;
                }
        }

        /// <summary>
        /// Writes the channel→bin map: <c>table[c]</c> is the bin channel <c>c</c> falls in.
        /// </summary>
        public void Table(Span<int> table)
        {
            // Every channel must get an entry, and since the bins tile all channels, each entry is
            // written exactly once.
            if (table.Length != Channels)
                throw new ArgumentException($"{table.Length} entries for a layout of {Channels} channels", nameof(table));
            for (int i = 0; i < Count; i++)
                table.Slice(_edge[i], _edge[i + 1] - _edge[i]).Fill(i);
        }

        private void Check(int channels, int bins)
        {
            if (channels != Channels)
                throw new ArgumentException($"{channels} channels for a layout of {Channels}", nameof(channels));
            if (bins != Count)
                throw new ArgumentException($"{bins} bins for a layout of {Count}", nameof(bins));
        }
    }
}
