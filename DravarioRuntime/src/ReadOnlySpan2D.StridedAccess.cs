using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dravario.Runtime;

public readonly ref partial struct ReadOnlySpan2D<T>
{
    public ReadOnlySpan2D(Span<T> span, int rows, int cols, int stride) : this((ReadOnlySpan<T>)span, rows, cols, stride) { }

    /// <summary>
    /// A view of rows x cols over span, columns stride elements apart.
    /// </summary>
    public ReadOnlySpan2D(ReadOnlySpan<T> span, int rows, int cols, int stride)
    {
        if (rows < 0 || cols < 0 || stride < rows || (cols > 0 && (long)(cols - 1) * stride + rows > span.Length))
            throw new ArgumentOutOfRangeException(nameof(span), "Span is too short for the 2D view.");

        _buffer = ref MemoryMarshal.GetReference(span);
        _rows = rows;
        _cols = cols;
        _stride = stride;
    }

    /// <summary>
    /// A sub-view; the offsets and lengths are checked by the caller.
    /// </summary>
    public ReadOnlySpan2D(ReadOnlySpan2D<T> span, int rowOffset, int rowLength, int colOffset, int colLength)
    {
        _buffer = ref Unsafe.Add(ref span.UnsafeRef, colOffset * span._stride + rowOffset);
        _rows = rowLength;
        _cols = colLength;
        _stride = span._stride;
    }

    public ReadOnlySpan2D(Span2D<T> span)
    {
        _buffer = ref span.UnsafeRef;
        _rows = span.Rows;
        _cols = span.Cols;
        _stride = span.Stride;
    }

    public ReadOnlySpan2D(ArraySegment<T> segment, int rows, int cols) : this((ReadOnlySpan<T>)segment.AsSpan(), rows, cols) { }

    /// <summary>
    /// Reference to element (0,0) as a plain ref, for offset arithmetic; never written through.
    /// </summary>
    internal ref T UnsafeRef => ref Unsafe.AsRef(in _buffer);

    /// <summary>
    /// Gets a read-only reference to the element at the specified row and column.
    /// </summary>
    public ref readonly T this[int row, int col] {
        get {
            if (row < 0 || row >= _rows || col < 0 || col >= _cols)
                throw new IndexOutOfRangeException("Row or column index is out of range.");

            return ref UnsafeAt(row, col);
        }
    }

    /// <summary>
    /// Unchecked read-only reference at row and column.
    /// </summary>
    public ref readonly T UnsafeAt(int row, int col) => ref Unsafe.Add(ref UnsafeRef, col * _stride + row);
}
