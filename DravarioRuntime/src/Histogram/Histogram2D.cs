using System;
using System.Numerics;
using System.Runtime.CompilerServices;

using Dravario.Runtime.BinAxes;

namespace Dravario.Runtime.Histogram
{
    /// <summary>
    /// A 2D histogram over a caller-owned <see cref="Span2D{T}"/>, one bin per cell, with X along Rows and
    /// Y along Cols, each mapped by its own <see cref="IBinAxis"/>. The buffer is not owned.
    /// </summary>
    public readonly ref partial struct Histogram2D<T> : IHistogram2D<T>
        where T : INumber<T>
    {
        private readonly IBinAxis _xBinAxis;
        private readonly IBinAxis _yBinAxis;
        private readonly Span2D<T> _buffer;

        /// <summary>The whole buffer.</summary>
        public Span2D<T> Span => _buffer;

        /// <summary>
        /// X bins follow the buffer's Rows and Y bins its Cols, so each axis gets exactly as many
        /// bins as that dimension has cells.
        /// </summary>
        public Histogram2D(Span2D<T> buffer, double xMin, double xMax, double yMin, double yMax)
            : this(buffer, BinAxisFactory.Create(xMin, xMax, buffer.Rows), BinAxisFactory.Create(yMin, yMax, buffer.Cols)) { }

        /// <summary>
        /// The axes are stored without checking their bin counts against the buffer's Rows and
        /// Cols.
        /// </summary>
        public Histogram2D(Span2D<T> buffer, IBinAxis xBinAxis, IBinAxis yBinAxis)
        {
            _xBinAxis = xBinAxis;
            _yBinAxis = yBinAxis;
            _buffer = buffer;
        }
    }
}
