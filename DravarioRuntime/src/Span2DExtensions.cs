/*
 * Turns spans, rented arrays and array segments into two-dimensional views, and copies a Span2D
 * out to a new array. The RentedArray overloads view only its requested Length, through its Span,
 * not the whole rented array.
 */
using System;
using System.Buffers;

namespace Dravario.Runtime;

public static class Span2DExtensions
{
    /// <summary>
    /// Converts a two-dimensional span to a one-dimensional array in column-major (Fortran) order.
    /// </summary>
    public static T[] ToArray<T>(this Span2D<T> span2D)
    {
        // A zero or negative dimension returns an empty array before any allocation.
        if (span2D.Rows <= 0 || span2D.Cols <= 0)
            return [];

        var rows = span2D.Rows;
        var cols = span2D.Cols;
        var array = new T[rows * cols];
        // The copy is column-major: with 2 rows and 3 cols, k runs from 0 to 5 and element (row,
        // col) lands at col * 2 + row.
        for (int col = 0, k = 0; col < cols; col++)
            for (var row = 0; row < rows; row++, k++)
                array[k] = span2D.UnsafeAt(row, col);

        return array;
    }


    public static Span2D<T> AsSpan2D<T>(this Span<T> span, int rows, int cols)
    {
        return new Span2D<T>(span, rows, cols);
    }

    public static Span2D<T> AsSpan2D<T>(this RentedArray<T> rentedArray, int rows, int cols)
    {
        return rentedArray.Span.AsSpan2D(rows, cols);
    }

    public static Span2D<T> AsSpan2D<T>(this ArraySegment<T> arraySegment, int rows, int cols)
    {
        // The segment converts implicitly to a span covering only its Offset and Count range.
        return new Span2D<T>(arraySegment, rows, cols);
    }

    public static ReadOnlySpan2D<T> AsReadOnlySpan2D<T>(this Span<T> span, int rows, int cols)
    {
        return new ReadOnlySpan2D<T>(span, rows, cols);
    }

    public static ReadOnlySpan2D<T> AsReadOnlySpan2D<T>(this ReadOnlySpan<T> span, int rows, int cols)
    {
        return new ReadOnlySpan2D<T>(span, rows, cols);
    }

    public static ReadOnlySpan2D<T> AsReadOnlySpan2D<T>(this RentedArray<T> rentedArray, int rows, int cols)
    {
        return rentedArray.Span.AsReadOnlySpan2D(rows, cols);
    }

    public static ReadOnlySpan2D<T> AsReadOnlySpan2D<T>(this ArraySegment<T> arraySegment, int rows, int cols)
    {
        return new ReadOnlySpan2D<T>(arraySegment, rows, cols);
    }
}
