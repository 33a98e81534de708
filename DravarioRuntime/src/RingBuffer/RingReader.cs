/*
 * Acts as one consumer's cursor into a broadcast ring: it holds its read position, eviction and
 * detach flags and outstanding leases, while every operation delegates to the ring, which changes
 * these fields under its monitor.
 */
namespace Dravario.Runtime.RingBuffer;

internal sealed class RingReader<T> : IRingReader<T> where T : class, IRingBufferChunk
{
    private readonly BroadcastRing<T> _ring;
    /// <summary>
    /// Leases queue in issue order, and the ring only releases the one at the front.
    /// </summary>
    internal readonly Queue<RingLease<T>> Leases = new();
    internal long ReadPos;
    internal bool Evicted;
    internal long EvictedLag;
    internal bool Detached;

    internal RingReader(BroadcastRing<T> ring, string name, int? evictionLag)
    {
        _ring = ring;
        Name = name;
        EvictionLag = evictionLag;
    }

    public string Name { get; }

    public int? EvictionLag { get; }

    public long Lag => _ring.LagOf(this);

    public bool IsEvicted => _ring.IsEvictedOf(this);

    public IRingLease<T>? TryRead(int maxChunks = int.MaxValue) => _ring.TryReadCore(this, maxChunks);

    public IRingLease<T> Read(CancellationToken cancellationToken = default) => _ring.ReadCore(this, cancellationToken);

    public void Dispose() => _ring.Detach(this);
}
