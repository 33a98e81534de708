using System;

namespace Dravario.Runtime.Histogram
{
    /// <summary>
    /// Histograms stored back to back in one flat array of counts, <see cref="Channels"/> per histogram.
    /// </summary>
    public sealed class DenseHistograms : IHistogramSource
    {
        private readonly int[] _counts;

        /// <param name="counts">The counts, histogram after histogram; held, not copied.</param>
        /// <param name="channels">The channels of each histogram.</param>
        public DenseHistograms(int[] counts, int channels)
        {
            ArgumentNullException.ThrowIfNull(counts);
            if (channels < 1)
                throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0");
            if (counts.Length % channels != 0)
                throw new ArgumentException($"{counts.Length} counts are no whole histograms of {channels} channels", nameof(counts));
            _counts = counts;
            Channels = channels;
        }

        /// <summary>The number of histograms.</summary>
        public int Count => _counts.Length / Channels;

        /// <summary>The channels of each histogram.</summary>
        public int Channels { get; }

        public void CopyTo(int histogram, int channel, Span<int> destination)
        {
            if ((uint)histogram >= (uint)Count)
                throw new ArgumentOutOfRangeException(nameof(histogram), histogram, $"not one of {Count} histograms");
            if ((uint)channel > (uint)(Channels - destination.Length))
                throw new ArgumentOutOfRangeException(nameof(channel), channel, $"{destination.Length} from there is past {Channels} channels");
            _counts.AsSpan(histogram * Channels + channel, destination.Length).CopyTo(destination);
        }
    }
}
