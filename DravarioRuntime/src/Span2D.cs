using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dravario.Runtime;

/// <summary>
/// Represents a 2D view over a contiguous region of memory, providing access to
/// a two-dimensional span of items with specified dimensions.
/// </summary>
public readonly ref partial struct Span2D<T>
{
    /// <summary>
    /// Mutable reference to element (0,0); layout is column-major with stride elements between
    /// columns.
    /// </summary>
    private readonly ref T _buffer;
    private readonly int _rows;
    private readonly int _cols;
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
    /// Gets a reference to the element at the specified linear index within the 2D span.
    /// </summary>
    public ref T this[int index] {
        get {
            // The linear index is checked against rows * cols, not the strided extent, so it only
            // maps densely when stride equals rows.
            if (index < 0 || index >= _rows * _cols)
                throw new IndexOutOfRangeException("Index is out of range.");

            return ref UnsafeAt(index);
        }
    }

    /// <summary>
    /// Gets a reference to the element at the specified row and column in the two-dimensional span.
    /// </summary>
    public ref T this[int row, int col] {
        get {
            if (row < 0 || row >= _rows || col < 0 || col >= _cols)
                throw new IndexOutOfRangeException("Row or column index is out of range.");

            return ref UnsafeAt(row, col);
        }
    }

    /// <summary>
    /// Gets the 2D slice of the current span using the specified row and column ranges.
    /// </summary>
    public Span2D<T> this[Range rows, Range cols] {
        get {
            var (rowOffset, rowLength) = rows.GetOffsetAndLength(_rows);
            var (colOffset, colLength) = cols.GetOffsetAndLength(_cols);
            return new Span2D<T>(this, rowOffset, rowLength, colOffset, colLength);
        }
    }

    /// <summary>
    /// Widening to read-only is free; the reverse conversion does not exist.
    /// </summary>
    public static implicit operator ReadOnlySpan2D<T>(Span2D<T> span) => new(span);

    /// <summary>
    /// Returns a span of the specified column from the two-dimensional array.
    /// </summary>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public Span<T> Col(int col)
    {
        if (col < 0 || col >= _cols)
            throw new IndexOutOfRangeException("Column index is out of range.");

        // A column is contiguous, so it can be handed out as an ordinary span of rows elements.
        return MemoryMarshal.CreateSpan(ref UnsafeAt(0, col), _rows);
    }

    public Span2D(Span<T> span, int rows, int cols) : this(span, rows, cols, rows) { }

    /// <summary>
    /// Clears the contents of the current object by resetting its state.
    /// </summary>
    public void Clear()
    {
        // Cleared element by element because a sliced view's stride can exceed rows, and the gaps
        // belong to other data.
        for (var row = 0; row < _rows; row++)
            for (var col = 0; col < _cols; col++)
                UnsafeAt(row, col) = default!;
    }
}
