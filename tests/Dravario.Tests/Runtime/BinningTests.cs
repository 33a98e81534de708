/*
 * Tests the runtime's binning pieces: axes from BinAxisFactory, 1-D and 2-D histograms over spans,
 * the DoublingBins layout with its rebinning table, and Span2D views. Axes return -1 below their
 * range and -2 above it. Histograms drop such values instead of counting them.
 */
using Dravario.Runtime;
using Dravario.Runtime.BinAxes;
using Dravario.Runtime.Histogram;
using Xunit;

namespace Dravario.Tests.Runtime;

public class BinningTests
{
    [Theory]
    [InlineData(0, 10, 10)]     // identity
    [InlineData(5, 15, 10)]     // offset
    [InlineData(0, 64, 8)]      // shift
    [InlineData(4, 68, 8)]      // shift with offset
    [InlineData(3, 33, 10)]     // divide
    [InlineData(0.5, 10.5, 4)]  // generic
    public void EveryAxisKindFloorsIntoBinsAndTellsUnderFromOverflow(double min, double max, int bins)
    {
        // Each InlineData row stands for a different axis kind, named in its trailing comment, and
        // the factory picks the kind from min, max and bins.
        var axis = BinAxisFactory.Create(min, max, bins);
        var width = (max - min) / bins;
        for (var bin = 0; bin < bins; bin++)
        {
            // Bin centres are min + (bin + 0.5) × width: for 3..33 in 10 bins the width is 3, so
            // bin 4's centre is 16.5.
            Assert.Equal(bin, axis.FindBin(min + bin * width + width / 2));
        }
        Assert.Equal(-1, axis.FindBin(min - 1));
        Assert.Equal(-2, axis.FindBin(max + 1));
        // A value just below max still falls in the last bin.
        Assert.Equal(bins - 1, axis.FindBin(max - 1e-9));
    }

    [Fact]
    public void HistogramsFillByWeightAndDropValuesOffTheAxes()
    {
        var counts = new int[4];
        // Four bins over 0..8 are 2 wide. 0 goes to bin 0 and 7.9 to bin 3 with weight 3, while -1
        // and 8 are dropped.
        var one = counts.AsSpan().AsHistogram1D(0, 8);
        one.Fill(0);
        one.Fill(7.9, 3);
        one.Fill(-1);
        one.Fill(8);
        Assert.Equal([1, 0, 0, 3], counts);

        var cells = new double[2 * 3];
        // Two rows over x 0..2 and three columns over y 0..3 give unit cells. (1, 2) adds 1 and
        // (1.5, 2.5) adds 0.5 to row 1, column 2, which sits at index 2 × 2 + 1 = 5. y = 3 and x =
        // -0.5 are off the axes.
        var two = cells.AsSpan().AsSpan2D(2, 3).AsHistogram2D(0, 2, 0, 3);
        two.Fill(1, 2);
        two.Fill(1.5, 2.5, 0.5);
        two.Fill(0, 3);
        two.Fill(-0.5, 0);
        // Column-major: x is the row, y the column.
        Assert.Equal(1.5, cells[2 * 2 + 1]);
        Assert.Equal(1.5, cells.Sum());
    }

    [Fact]
    public void DoublingBinsRebinAndRelabelASource()
    {
        var layout = new DoublingBins(10, 2, 2);
        // Singles 0, 1; then widths 1, 1, 2, 2, 4 cut at 10.
        Assert.Equal([0, 1, 2, 3, 4, 6, 8, 10], Enumerable.Range(0, layout.Count + 1).Select(layout.Edge));
        var table = new int[10];
        layout.Table(table);

        var channels = Enumerable.Range(1, 10).ToArray();
        var rebinned = new int[layout.Count];
        layout.Rebin(channels, rebinned);
        // Summing channels 1..10 into those edges: 1, 2, 3, 4, then 5+6 = 11, 7+8 = 15 and 9+10 =
        // 19.
        Assert.Equal([1, 2, 3, 4, 11, 15, 19], rebinned);

        var view = new RebinnedHistograms(new DenseHistograms(channels, 10), 0, table, layout.Count);
        var some = new int[3];
        // Copying from bin 4 fills three bins; starting at 5 would need bin 7 of seven, so it
        // throws.
        view.CopyTo(0, 4, some);
        Assert.Equal([11, 15, 19], some);
        Assert.Throws<ArgumentOutOfRangeException>(() => view.CopyTo(0, 5, some));
        // A two-entry table over the ten-channel source is refused.
        Assert.Throws<ArgumentException>(() => new RebinnedHistograms(new DenseHistograms(channels, 10), 0, [0, 9], 2));
    }

    [Fact]
    public void Span2DSlicesKeepTheirStride()
    {
        var data = Enumerable.Range(0, 12).ToArray();
        // Three rows by four columns, column-major: (r, c) holds c × 3 + r, so (1, 2) is 7.
        var span = data.AsSpan().AsSpan2D(3, 4);
        var slice = span[1.., 2..];
        Assert.Equal(2, slice.Rows);
        Assert.Equal(3 * 2 + 1, slice[0, 0]);
        Assert.Equal(3 * 3 + 2, slice[1, 1]);
        // The slice keeps the stride of 3, skipping the rows outside it: 7, 8, then 10, 11.
        Assert.Equal([7, 8, 10, 11], slice.ToArray());

        ReadOnlySpan2D<int> read = slice;
        Assert.Equal(11, read[1, 1]);
        Assert.Equal([10, 11], read.Col(1).ToArray());
        var threw = false;
        // Row 2 is past the slice's two rows.
        try { _ = read[2, 0]; } catch (IndexOutOfRangeException) { threw = true; }
        Assert.True(threw);
        // Three by five would need 15 elements, and the array has 12.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Span2D<int>(data, 3, 5));

        // Clear zeroes only the four cells of the slice.
        slice.Clear();
        Assert.Equal([0, 1, 2, 3, 4, 5, 6, 0, 0, 9, 0, 0], data);
    }
}
