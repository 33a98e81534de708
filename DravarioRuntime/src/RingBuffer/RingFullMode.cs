namespace Dravario.Runtime.RingBuffer;

/// <summary>
/// Policy used when the producer wants to publish but a retained slot is still occupied.
/// "Retained" means a published chunk whose stored ring-buffer reference has not been reused by a later publish.
/// This can be true even after all readers have advanced, because release is deferred until the producer needs the slot.
/// </summary>
public enum RingFullMode
{
    /// <summary>
    /// Block until the slowest reader advances enough to make room.
    /// This blocks until the slowest reader releases a chunk -- the ring CAN deadlock if the reader is too slow.
    /// </summary>
    Wait = 0,

    /// <summary>
    /// Return after releasing the incoming chunk without publishing it.
    /// The dropped chunk is counted by <see cref="IBroadcastRing{T}.DroppedChunks"/>.
    /// </summary>
    DropNewest = 1,

    /// <summary>
    /// Evict the slowest reader if advancing it opens a slot.
    /// A reader that falls more than <c>min(Capacity, reader.EvictionLag ?? int.MaxValue)</c> chunks behind
    /// the producer is evicted at the start of the next publish -- its internal reference is released,
    /// <see cref="IRingReader{T}.IsEvicted"/> becomes <see langword="true"/>,
    /// and further reads from it throw <see cref="ObjectDisposedException"/>.
    /// </summary>
    AdvanceSlowest = 2
}
