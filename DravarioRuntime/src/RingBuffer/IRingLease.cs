namespace Dravario.Runtime.RingBuffer;

/// <summary>
/// Chunks leased by one read, oldest first; disposing the lease releases them, in the order read.
/// </summary>
public interface IRingLease<T> : IReadOnlyList<T>, IDisposable where T : class, IRingBufferChunk
{
}
