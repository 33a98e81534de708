using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Dravario.Runtime;

/// <summary>
/// Provides a disposable, array-backed buffer obtained from an ArrayPool and exposed as multiple views for efficient
/// memory access.
/// </summary>
public sealed class RentedArray<T> : IDisposable
{
    /// <summary>
    /// Toggled with Interlocked, so concurrent Dispose calls return the array to the pool at most
    /// once.
    /// </summary>
    private int _disposed; // 0 = alive; 1 = disposed
    private readonly ArrayPool<T> _arrayPool = ArrayPool<T>.Shared;
    /// <summary>
    /// Starts as the shared empty array, so a default-constructed instance holds nothing to return.
    /// </summary>
    private T[] _array = _emptyArray;
    private ArraySegment<T> _arraySegment = _emptyArraySegment;

    public static RentedArray<T> Empty => _emptyRentedArray;

    /// <summary>
    /// Returns the underlying array.
    /// </summary>
    public T[] Array => _array;

    /// <summary>
    /// Gets a segment view of the underlying array.
    /// </summary>
    public ArraySegment<T> ArraySegment => _arraySegment;

    /// <summary>
    /// Gets a <see cref="System.Span{T}"/> view of the underlying array.
    /// </summary>
    public Span<T> Span => _arraySegment.AsSpan();

    /// <summary>
    /// Gets a <see cref="System.ReadOnlySpan{T}"/> view of the underlying array.
    /// </summary>
    public ReadOnlySpan<T> ReadOnlySpan => Span;

    /// <summary>
    /// Gets a <see cref="System.Memory{T}"/> view of the underlying array.
    /// </summary>
    public Memory<T> Memory => _arraySegment.AsMemory();

    /// <summary>
    /// Gets the requested length of the buffer.
    /// </summary>
    public int Length => _arraySegment.Count;

    /// <summary>
    /// Initializes a new instance of the RentedArray(Of T) class with a length of zero and an empty array.
    /// </summary>
    public RentedArray() { }

    /// <summary>
    /// Initializes a new instance of the RentedArray(Of T) class,
    /// renting an array of the specified length from the <see cref="ArrayPool{T}.Shared"/>.
    /// </summary>
    public RentedArray(int length) : this(length, ArrayPool<T>.Shared) { }

    /// <summary>
    /// Initializes a new instance of the RentedArray(Of T) class,
    /// renting an array of the specified length from the provided array pool.
    /// </summary>
    public RentedArray(int length, ArrayPool<T> arrayPool)
    {
        _arrayPool = arrayPool;
        _array = _arrayPool.Rent(length);
        // The pool may hand back a longer array; the segment keeps only the requested length, so
        // Span, Memory and Length reflect what was asked for.
        _arraySegment = new ArraySegment<T>(_array, 0, length);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // A zero-length array is never returned to the pool; Rent(0) and the empty constructor
        // both leave this case.
        if (_array.Length == 0) return; // empty sentinel; never rented
        _arrayPool.Return(_array);
        // Views obtained after disposal are empty rather than aliasing an array the pool may lend
        // out again.
        _array = _emptyArray;
        _arraySegment = _emptyArraySegment;
    }

    private static readonly T[] _emptyArray = [];
    private static readonly ArraySegment<T> _emptyArraySegment = new(_emptyArray);
    /// <summary>
    /// Shared instance; disposing it does nothing because its array is empty.
    /// </summary>
    private static readonly RentedArray<T> _emptyRentedArray = new RentedArray<T>();
}
