using System.Collections.Concurrent;
using System.Numerics;
using System.Threading.Tasks;

namespace Dravario.Runtime.Collections;

/// <summary>
/// <see cref="Sorted1DPhasors"/> by 2D bin: one set of harmonic sums per bin of a 2D-binned histogram.
/// </summary>
public sealed partial class Sorted2DPhasors
{
    private readonly int[] _counts;
    private readonly double[] _sums;

    private Sorted2DPhasors(int[] counts, double[] sums, int harmonics)
    {
        _counts = counts;
        _sums = sums;
        Harmonics = harmonics;
    }

    public int Count => _counts.Length;
    public int Harmonics { get; }
    public int Photons(int bin) => _counts[bin];
    public ReadOnlySpan<double> Sums(int bin) => _sums.AsSpan(bin * 2 * Harmonics, 2 * Harmonics);

    public static Sorted2DPhasors Run<T>(Sorted2D<T> sorted, int first, int channels, double step, int harmonics,
                                 ParallelOptions? options = null) where T : IBinaryInteger<T>
    {
        ArgumentNullException.ThrowIfNull(sorted);
        if (!sorted.IsFrozen) throw new InvalidOperationException("Values must be frozen.");

        double[] table = Table(first, channels, step, harmonics);
        int bins = sorted.XBins * sorted.YBins, k = 2 * harmonics;
        var counts = new int[bins];
        var sums = new double[bins * k];
        int[] offsets = sorted.Offsets.Array;
        T[] values = sorted.Values.Array;
        // Range partitions give each task a contiguous run of bins, so the scratch accumulator is
        // set up once per range.
        var partitioner = Partitioner.Create(0, bins);
        if (options is null)
            Do(Tuple.Create(0, bins));
        else
            Parallel.ForEach(partitioner, options, Do);
        return new Sorted2DPhasors(counts, sums, harmonics);

        void Do(Tuple<int, int> range)
        {
            // Up to 128 doubles (64 harmonics) live on the stack; more go to the heap.
            Span<double> accumulator = k <= 128 ? stackalloc double[k] : new double[k];
            for (int bin = range.Item1; bin < range.Item2; ++bin)
            {
                accumulator.Clear();
                // Each bin's counts and sums slots belong to one range only, so tasks never write
                // the same element.
                counts[bin] = Accumulate<T>(values.AsSpan(offsets[bin], offsets[bin + 1] - offsets[bin]), first, channels, table, accumulator);
                accumulator.CopyTo(sums.AsSpan(bin * k, k));
            }
        }
    }

    /// <summary>
    /// The harmonic sums of one histogram of channels: <paramref name="sums"/> gets a cosine and a
    /// sine sum for each of the <paramref name="harmonics"/>, so it has 2 × harmonics elements.
    /// </summary>
    public static void Sum(ReadOnlySpan<double> histogram, int first, double step, int harmonics, Span<double> sums)
    {
        int k = 2 * harmonics;
        if (sums.Length != k) throw new ArgumentException($"{sums.Length} sums for {harmonics} harmonics", nameof(sums));
        double[] table = Table(first, histogram.Length, step, harmonics);
        sums.Clear();
        for (int bin = 0; bin < histogram.Length; ++bin)
        {
            double count = histogram[bin];
            // Empty channels are skipped; this does not change the sums.
            if (count == 0) continue;
            ReadOnlySpan<double> row = table.AsSpan(bin * k, k);
            for (int j = 0; j < k; ++j) sums[j] += count * row[j];
        }
    }

    /// <summary>
    /// Each channel's cosine and sine under each harmonic, taken at the channel's centre and
    /// flattened: 2·<paramref name="harmonics"/> values per channel. This is the table
    /// <see cref="Sum"/> and <see cref="Run{T}"/> accumulate from.
    /// </summary>
    private static double[] Table(int first, int channels, double step, int harmonics)
    {
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0");
        if (harmonics < 1) throw new ArgumentOutOfRangeException(nameof(harmonics), harmonics, "must be > 0");
        if (!double.IsFinite(step)) throw new ArgumentException("the step is not finite", nameof(step));

        int pairs = 2 * harmonics;
        var table = new double[channels * pairs];
        for (int bin = 0; bin < channels; ++bin)
        {
            // Channel centre: for first 0, step 0.1, channel 2 sits at 0.25.
            double position = (first + bin + 0.5) * step;
            for (int harmonic = 1; harmonic <= harmonics; ++harmonic)
            {
                // Cosine and sine of a harmonic are adjacent, harmonic 1 first.
                table[bin * pairs + 2 * (harmonic - 1)] = Math.Cos(harmonic * position);
                table[bin * pairs + 2 * (harmonic - 1) + 1] = Math.Sin(harmonic * position);
            }
        }
        return table;
    }
}
