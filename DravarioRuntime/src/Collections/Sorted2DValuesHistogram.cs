/*
 * Places values into a Sorted2D's values by their 2D bin. Each Fill finds the x and y bins through
 * axes built from the container's ranges, then writes the value just below that bin's offset.
 * Positions outside either axis are dropped.
 */
using Dravario.Runtime.BinAxes;

namespace Dravario.Runtime.Collections;

public readonly ref struct Sorted2DValuesHistogram<T>
    where T : IComparable<T>
{
    private readonly IBinAxis _xAxis;
    private readonly IBinAxis _yAxis;
    private readonly Span2D<int> _offsets;
    private readonly Span<T> _values;

    internal Sorted2DValuesHistogram(Sorted2D<T> sorted2D)
    {
        _xAxis = BinAxisFactory.Create(sorted2D.XMin, sorted2D.XMax, sorted2D.XBins);
        _yAxis = BinAxisFactory.Create(sorted2D.YMin, sorted2D.YMax, sorted2D.YBins);
        _offsets = sorted2D.OffsetsSpan2D;
        _values = sorted2D.Values.Span;
    }

    public void Fill(int x, int y, T value)
    {
        int xBin = _xAxis.FindBin(x);
        int yBin = _yAxis.FindBin(y);

        if (0 <= xBin && 0 <= yBin)
        {
            // Decrementing before the write fills each bin from its end downward, so offsets must
            // hold bin ends beforehand.
            int position = --_offsets.UnsafeAt(xBin, yBin);
            _values[position] = value;
        }
    }

    public void Fill(double x, double y, T value)
    {
        int xBin = _xAxis.FindBin(x);
        int yBin = _yAxis.FindBin(y);

        if (0 <= xBin && 0 <= yBin)
        {
            int position = --_offsets.UnsafeAt(xBin, yBin);
            _values[position] = value;
        }
    }
}
