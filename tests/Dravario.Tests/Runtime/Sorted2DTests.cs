/*
 * Checks Sorted2D, which groups per-photon times into a square grid of position bins, and the
 * per-bin histogram and phasor helpers built on a filled instance. The fill is compared with a
 * LINQ grouping, and its offsets span is read as prefix sums: bin b's sorted values lie between
 * offsets[b] and offsets[b + 1]. A second fill, an unfilled source, mismatched inputs and an axis
 * that bins do not divide evenly each throw.
 */
using Dravario.Runtime.BinAxes;
using Dravario.Runtime.Collections;
using Xunit;

namespace Dravario.Tests.Runtime;

public class Sorted2DTests
{
    /// Photons at random positions over 0..size, some off the axis, with random times.
    static (ushort[] X, ushort[] Y, ushort[] T) Photons(int n, int size, int seed)
    {
        // Positions are drawn up to size + 8, so some fall past the axis end and must be dropped
        // by the fill; times span 0..4095.
        var random = new Random(seed);
        ushort Next(int max) => (ushort)random.Next(max);
        return ([.. Enumerable.Range(0, n).Select(_ => Next(size + 8))],
                [.. Enumerable.Range(0, n).Select(_ => Next(size + 8))],
                [.. Enumerable.Range(0, n).Select(_ => Next(4096))]);
    }

    /// The fill against a plain grouping: bin y * bins + x holds the sorted times of its photons.
    [Theory]
    [InlineData(5000, 64, 16)]       // one chunk, on the calling thread
    [InlineData(200_000, 256, 64)]   // parallel chunks, several parts
    [InlineData(3000, 30, 10)]       // a dividing axis
    public void FillGroupsValuesByBinSortedWithin(int n, int size, int bins)
    {
        var (x, y, t) = Photons(n, size, n);
        using var sorted = new Sorted2D<ushort>(0, size, bins);
        sorted.Fill(x, y, t, new ParallelOptions { MaxDegreeOfParallelism = 2 });

        Assert.True(sorted.IsFrozen);
        // With 3000, 30, 10 the width is 3, so a photon at x = 7, y = 4 lands in bin 4 / 3 * 10 +
        // 7 / 3 = 12.
        var width = size / bins;
        var expected = Enumerable.Range(0, n)
            .Where(i => x[i] < size && y[i] < size)
            .ToLookup(i => y[i] / width * bins + x[i] / width, i => t[i]);
        var offsets = sorted.Offsets.ReadOnlySpan;
        var values = sorted.Values.ReadOnlySpan;
        Assert.Equal(bins * bins + 1, offsets.Length);
        Assert.Equal(0, offsets[0]);
        // The last offset is the number of photons kept, those with both coordinates below size.
        Assert.Equal(expected.Sum(g => g.Count()), offsets[bins * bins]);
        for (var bin = 0; bin < bins * bins; bin++)
        {
            // A bin with no photons has an empty lookup group, so its two offsets must be equal.
            Assert.Equal(expected[bin].Order(), values[offsets[bin]..offsets[bin + 1]].ToArray());
        }
        // The 2D view is row-major, so row 1, column 1 is flat bin bins + 1.
        Assert.Equal(offsets[bins + 1], sorted.OffsetsSpan2D[1, 1]);
        Assert.Throws<InvalidOperationException>(() => sorted.Fill(x, y, t));
    }

    [Fact]
    public void FillRejectsMismatchedInputsAndAxesWithoutWholeBins()
    {
        using var sorted = new Sorted2D<ushort>(0, 64, 16);
        Assert.Throws<ArgumentException>(() => sorted.Fill(new ushort[3], new ushort[3], new ushort[2]));
        using var odd = new Sorted2D<ushort>(0, 10, 3);
        Assert.Throws<NotSupportedException>(() => odd.Fill([], [], []));
        using var unfilled = new Sorted2D<ushort>(0, 64, 16);
        // An unfilled histogram's values are the shared empty buffer, whose segment is a real one.
        Assert.Empty(unfilled.Values.ArraySegment.ToArray());
        Assert.Throws<InvalidOperationException>(() => new Sorted2DHistograms<ushort>(unfilled, new BinAxis(0, 16, 4)));
    }

    [Fact]
    public void HistogramsAndPhasorsPerBinAgreeWithTheirValues()
    {
        // With width 5, bin 0 gets the first three times {1, 3, 12}, (5, 0) goes to bin 1 with
        // {7}, (5, 9) goes to bin 3 with {2}, and bin 2 stays empty.
        ushort[] x = [0, 0, 0, 5, 5], y = [0, 0, 0, 0, 9], t = [3, 1, 12, 7, 2];
        using var sorted = new Sorted2D<ushort>(0, 10, 2);
        sorted.Fill(x, y, t);

        var histograms = new Sorted2DHistograms<ushort>(sorted, new BinAxis(0, 16, 4));
        var counts = new int[4];
        histograms.CopyTo(0, 0, counts);
        // Bin 0's values 1 and 3 fall in the first of four width-4 channels and 12 in the last.
        Assert.Equal([2, 0, 0, 1], counts);

        // Channels 1..4 are values 1..4; 12 lies outside.
        var binned = new Sorted2DBinnedHistograms<ushort>(sorted, 1, [0, 0, 1, 1], 2);
        Assert.Equal(4, binned.Count);
        binned.CopyTo(0, 0, counts.AsSpan(0, 2));
        Assert.Equal([1, 1], counts[..2]);
        binned.CopyTo(0, 1, counts.AsSpan(0, 1));
        Assert.Equal(1, counts[0]);
        // Bin 3 holds only value 2, channel index 1, which the map puts in group 0, giving [1, 0].
        binned.CopyTo(3, 0, counts.AsSpan(0, 2));
        Assert.Equal([1, 0], counts[..2]);
        // A map entry of 2 names a group past the two requested, so construction throws.
        Assert.Throws<ArgumentException>(() => new Sorted2DBinnedHistograms<ushort>(sorted, 1, [0, 2], 2));

        // Bin 0 holds 1, 3 and 12; with channels 0..7, 12 is not counted.
        var phasors = Sorted2DPhasors.Run(sorted, 0, 8, 0.3, 2);
        Assert.Equal(2, phasors.Photons(0));
        var histogram = new double[8];
        histogram[1] = histogram[3] = 1;
        var sums = new double[4];
        Sorted2DPhasors.Sum(histogram, 0, 0.3, 2, sums);
        for (var k = 0; k < 4; k++) Assert.Equal(sums[k], phasors.Sums(0)[k], 12);
        // Channels are taken at their centres, so counts at channels 1 and 3 contribute cos(1.5 *
        // 0.3) and cos(3.5 * 0.3).
        Assert.Equal(Math.Cos(1.5 * 0.3) + Math.Cos(3.5 * 0.3), sums[0], 12);
        // Value 7 in bin 1 and value 2 in bin 3 both fall below 8, so each counts once.
        Assert.Equal([2, 1, 0, 1], Enumerable.Range(0, 4).Select(phasors.Photons));
    }
}
