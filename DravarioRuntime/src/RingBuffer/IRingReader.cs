using System.Threading;

namespace Dravario.Runtime.RingBuffer;

/// <summary>
/// Consumer cursor over a broadcast ring.
/// Not thread-safe; use one reader instance per consumer thread.
/// </summary>
public interface IRingReader<T> : IDisposable where T : class, IRingBufferChunk
{
    /// <summary>
    /// Gets the reader name.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the reader's eviction-lag setting -- maximum number of unconsumed published chunks this reader can
    /// tolerate (measured in chunks, not sequence number) before it is evicted.
    /// <see langword="null"/> uses ring capacity.
    /// </summary>
    int? EvictionLag { get; }

    /// <summary>
    /// Gets the current lag in chunks.
    /// </summary>
    long Lag { get; }

    /// <summary>
    /// Gets a value indicating whether this reader was evicted by a producer under
    /// <see cref="RingFullMode.AdvanceSlowest"/> and is no longer usable.
    /// </summary>
    bool IsEvicted { get; }

    /// <summary>
    /// Attempts to lease up to <paramref name="maxChunks"/> available chunks synchronously.
    /// </summary>
    IRingLease<T> TryRead(int maxChunks = int.MaxValue);

    /// <summary>
    /// Waits until a chunk or chunks are available, then leases all currently available chunks.
    /// </summary>
    IRingLease<T> Read(CancellationToken cancellationToken = default);
}
