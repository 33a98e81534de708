using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dravario.Runtime;

/// <summary>
/// Represents a 2D view over a contiguous region of memory, providing access to
/// a two-dimensional span of items with specified dimensions.
/// </summary>
public readonly ref partial struct ReadOnlySpan2D<T>
{
    /// <summary>
    /// Reference to element (0,0); all access is offset from it, so the view carries no bounds of
    /// its own beyond rows, cols and stride.
    /// </summary>
    private readonly ref readonly T _buffer;
    private readonly int _rows;
    private readonly int _cols;
    /// <summary>
    /// Distance in elements between consecutive columns; a column occupies the first rows elements
    /// of each stride, so storage is column-major.
    /// </summary>
    private readonly int _stride;

    /// <summary>
    /// Gets the number of rows in the 2D span.
    /// </summary>
    public int Rows => _rows;

    /// <summary>
    /// Gets the number of columns in the 2D span.
    /// </summary>
    public int Cols => _cols;

    /// <summary>
    /// Gets the number of columns per stride.
    /// </summary>
    public int Stride => _stride;

    /// <summary>
    /// Gets the read-only 2D slice of the current span using the specified row and column ranges.
    /// </summary>
    public ReadOnlySpan2D<T> this[Range rows, Range cols] {
        get {
            // GetOffsetAndLength throws when a range exceeds the dimension, so slices never reach
            // outside this view.
            var (rowOffset, rowLength) = rows.GetOffsetAndLength(_rows);
            var (colOffset, colLength) = cols.GetOffsetAndLength(_cols);
            return new ReadOnlySpan2D<T>(this, rowOffset, rowLength, colOffset, colLength);
        }
    }

    /// <summary>
    /// Returns a read-only span of the specified column from the two-dimensional array.
    /// </summary>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public ReadOnlySpan<T> Col(int col)
    {
        if (col < 0 || col >= _cols)
            throw new IndexOutOfRangeException("Column index is out of range.");

        // Columns are contiguous, so column col starts col * stride elements in.
        ref var buffer = ref Unsafe.Add(ref UnsafeRef, col * _stride);
        return MemoryMarshal.CreateSpan(ref buffer, _rows);
    }

    /// <summary>
    /// A full view has stride equal to rows, with columns packed back to back.
    /// </summary>
    public ReadOnlySpan2D(Span<T> span, int rows, int cols) : this(span, rows, cols, rows) { }

    public ReadOnlySpan2D(ReadOnlySpan<T> span, int rows, int cols) : this(span, rows, cols, rows) { }
}
