/*
 * Each Fill finds a bin on each axis separately and adds the weight, or one, to that cell.
 */
using System;
using System.Numerics;

namespace Dravario.Runtime.Histogram
{
    public readonly ref partial struct Histogram2D<T>
    {
        public void Fill(int x, int y) => Add(_xBinAxis.FindBin(x), _yBinAxis.FindBin(y), T.One);

        public void Fill(int x, int y, T weight) => Add(_xBinAxis.FindBin(x), _yBinAxis.FindBin(y), weight);

        public void Fill(double x, double y) => Add(_xBinAxis.FindBin(x), _yBinAxis.FindBin(y), T.One);

        public void Fill(double x, double y, T weight) => Add(_xBinAxis.FindBin(x), _yBinAxis.FindBin(y), weight);

        // Negative bins are underflow (-1) and overflow (-2); a value out on either axis is dropped.
        private void Add(int x, int y, T weight)
        {
            // The x bin picks the buffer row and the y bin the column; the negative bins cast to
            // huge uint values, so one compare per axis drops them.
            if ((uint)x < (uint)_buffer.Rows && (uint)y < (uint)_buffer.Cols)
                _buffer.UnsafeAt(x, y) += weight;
        }
    }
}
