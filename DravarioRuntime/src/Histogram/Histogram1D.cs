using System;
using System.Numerics;
using System.Runtime.CompilerServices;

using Dravario.Runtime.BinAxes;

namespace Dravario.Runtime.Histogram
{
    /// <summary>
    /// A 1D histogram over a caller-owned buffer, one bin per element, with a <see cref="IBinAxis"/>
    /// mapping values to bins. The buffer is not owned.
    /// </summary>
    public readonly ref partial struct Histogram1D<T> : IHistogram1D<T>
        where T : INumber<T>
    {
        private readonly IBinAxis _binAxis;
        /// <summary>
        /// This field holds a ref to the first element of the span, so the struct stays a ref
        /// struct and cannot outlive the buffer.
        /// </summary>
        private readonly ref T _buffer;
        /// <summary>
        /// This is the element count of the wrapped span, one bin per element.
        /// </summary>
        private readonly int _binCount;

        // Binning over min..max with one bin per buffer element.
        public Histogram1D(Span<T> span, double min, double max)
            : this(span, BinAxisFactory.Create(min, max, span.Length)) { }
    }
}
