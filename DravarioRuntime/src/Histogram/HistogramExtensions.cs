using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Dravario.Runtime.Histogram
{
    /// <summary>The simple way in: wrap a buffer as a histogram over a given range.</summary>
    public static class HistogramExtensions
    {
        /// <summary>Wraps a buffer as a 1D histogram with bins covering <paramref name="min"/>..<paramref name="max"/>.</summary>
        public static Histogram1D<T> AsHistogram1D<T>(this Span<T> span, double min, double max) where T : INumber<T> => new Histogram1D<T>(span, min, max);

        /// <summary>
        /// Wraps a buffer as a 2D histogram over <paramref name="xyMin"/>..<paramref name="xyMax"/> in both dimensions.
        /// Use <see cref="AsHistogram2D{T}(Span2D{T}, double, double, double, double)"/> for different ranges per dimension.
        /// </summary>
        public static Histogram2D<T> AsHistogram2D<T>(this Span2D<T> buffer, double xyMin, double xyMax) where T : INumber<T> => new Histogram2D<T>(buffer, xyMin, xyMax, xyMin, xyMax);

        /// <summary>Wraps a buffer as a 2D histogram with bins covering <paramref name="xMin"/>..<paramref name="xMax"/> along the buffer's rows and <paramref name="yMin"/>..<paramref name="yMax"/> along its columns.</summary>
        public static Histogram2D<T> AsHistogram2D<T>(this Span2D<T> buffer, double xMin, double xMax, double yMin, double yMax) where T : INumber<T> => new Histogram2D<T>(buffer, xMin, xMax, yMin, yMax);
    }
}
