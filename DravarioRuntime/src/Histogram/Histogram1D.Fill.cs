using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Dravario.Runtime.BinAxes;

namespace Dravario.Runtime.Histogram
{
    public readonly ref partial struct Histogram1D<T>
    {
        /// <summary>
        /// The axis is stored without checking its bin count against the buffer; bins past the
        /// buffer are dropped like underflow and overflow.
        /// </summary>
        public Histogram1D(Span<T> span, IBinAxis binAxis)
        {
            _binAxis = binAxis;
            _buffer = ref MemoryMarshal.GetReference(span);
            _binCount = span.Length;
        }

        public void Fill(int value) => Add(_binAxis.FindBin(value), T.One);

        public void Fill(int value, T weight) => Add(_binAxis.FindBin(value), weight);

        public void Fill(double value) => Add(_binAxis.FindBin(value), T.One);

        public void Fill(double value, T weight) => Add(_binAxis.FindBin(value), weight);

        // Negative bins are underflow (-1) and overflow (-2).
        private void Add(int bin, T weight)
        {
            if ((uint)bin < (uint)_binCount)
                Unsafe.Add(ref _buffer, bin) += weight;
        }
    }
}
