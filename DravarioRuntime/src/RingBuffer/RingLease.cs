namespace Dravario.Runtime.RingBuffer;

/// <summary>
/// Pin range for one read. Disposal releases the pins — each reader disposes its own handle,
/// so the chunk's owner-return belongs to the ring, not the handle.
/// </summary>
internal sealed class RingLease<T> : IRingLease<T> where T : class, IRingBufferChunk
{
    /// <summary>
    /// Start and End are positions, with End exclusive; Count equals End - Start.
    /// </summary>
    private readonly BroadcastRing<T> _ring;
    private readonly RingReader<T> _reader;
    private readonly T[] _chunks;
    internal readonly long Start;
    internal readonly long End;
    /// <summary>
    /// Guarded by the ring's monitor; makes a second Dispose a no-op instead of an order error.
    /// </summary>
    internal bool Released;

    internal RingLease(BroadcastRing<T> ring, RingReader<T> reader, long start, long end, T[] chunks)
    {
        _ring = ring;
        _reader = reader;
        _chunks = chunks;
        Start = start;
        End = end;
    }

    public int Count => _chunks.Length;

    public T this[int index] => _chunks[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_chunks).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _chunks.GetEnumerator();

    /// <summary>
    /// Throws if an older lease from the same reader is still held.
    /// </summary>
    public void Dispose() => _ring.ReleaseLease(this, _reader);
}
