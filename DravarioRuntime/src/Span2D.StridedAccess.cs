using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dravario.Runtime;

public readonly ref partial struct Span2D<T>
{
    /// <summary>
    /// A view of rows x cols over span, columns stride elements apart.
    /// </summary>
    public Span2D(Span<T> span, int rows, int cols, int stride)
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
    public Span2D(Span2D<T> span, int rowOffset, int rowLength, int colOffset, int colLength)
    {
        _buffer = ref Unsafe.Add(ref span._buffer, colOffset * span._stride + rowOffset);
        _rows = rowLength;
        _cols = colLength;
        _stride = span._stride;
    }

    public Span2D(ArraySegment<T> segment, int rows, int cols) : this(segment.AsSpan(), rows, cols) { }

    /// <summary>
    /// Reference to element (0,0), for the read-only view.
    /// </summary>
    internal ref T UnsafeRef => ref _buffer;

    /// <summary>
    /// Unchecked reference at a linear index from element (0,0).
    /// </summary>
    public ref T UnsafeAt(int index) => ref Unsafe.Add(ref _buffer, index);

    /// <summary>
    /// Unchecked reference at row and column.
    /// </summary>
    public ref T UnsafeAt(int row, int col) => ref Unsafe.Add(ref _buffer, col * _stride + row);
}
