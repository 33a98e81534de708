namespace Dravario.Runtime.RingBuffer;

/// <summary>Thrown by <see cref="IRingReader{T}.Read"/> and <see cref="IRingReader{T}.TryRead"/> once
/// a broadcast ring has evicted the reader for exceeding its lag threshold.</summary>
public sealed class RingReaderEvictedException(string readerName, long lag)
    : InvalidOperationException(
        $"Ring reader '{readerName}' was evicted: stream position lag {lag} exceeded the configured threshold")
{
    /// <summary>Name given at <see cref="IBroadcastRing{T}.CreateReader"/>.</summary>
    public string ReaderName { get; } = readerName;

    /// <summary>Chunks behind head at eviction time.</summary>
    public long Lag { get; } = lag;
}
