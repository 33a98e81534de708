using System.Threading;

namespace Dravario.Runtime.RingBuffer;

/// <summary>
/// Non-blocking fixed-size ring buffer with one producer and many independent consumers.
/// </summary>
public interface IBroadcastRing<T> : IDisposable where T : class, IRingBufferChunk
{
    /// <summary>
    /// Gets the number of slots in the ring.
    /// </summary>
    int Capacity { get; }

    /// <summary>
    /// Gets the number of published chunks still retained by this ring.
    /// </summary>
    int Length { get; }

    /// <summary>
    /// Gets the configured full-ring policy.
    /// </summary>
    RingFullMode FullMode { get; }

    /// <summary>
    /// Gets the number of published chunks dropped without being delivered to any reader.
    /// This counts chunks dropped by <see cref="RingFullMode.DropNewest"/> and published chunks
    /// released while disposing the ring. Chunks evicted by <see cref="RingFullMode.AdvanceSlowest"/>
    /// are not counted here because they were delivered to at least one reader.
    /// </summary>
    long DroppedChunks { get; }

    /// <summary>
    /// Publishes a chunk according to the configured <see cref="FullMode"/>.
    /// The ring takes ownership only when this method returns without throwing.
    /// </summary>
    void Publish(T chunk, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a reader starting at the oldest chunk currently retained by the ring.
    /// </summary>
    /// <param name="name">Human-readable reader name.</param>
    /// <param name="evictionLag">
    /// Optional maximum number of unconsumed published chunks tolerated by this reader before it is evicted
    /// when <see cref="RingFullMode.AdvanceSlowest"/> is used. <see langword="null"/> uses ring capacity.
    /// </param>
    IRingReader<T> CreateReader(string name, int? evictionLag = null);
}
