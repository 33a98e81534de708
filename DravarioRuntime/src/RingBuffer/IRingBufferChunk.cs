namespace Dravario.Runtime.RingBuffer;

/// <summary>
/// Chunk type that supports per-reader lease ownership.
/// Implementations should own the usual Dravario.Runtime <c>Rc&lt;T&gt;</c>/<c>Vc&lt;T&gt;</c> references
/// and release them in <see cref="Return"/>.
/// </summary>
public interface IRingBufferChunk
{
    /// <summary>
    /// Releases this chunk. The ring calls this once per reader lease and once when
    /// <see cref="RingFullMode.DropNewest"/> rejects a published chunk before any reader can lease it.
    /// Guard against multiple successes if chunks are shared with unrelated components.
    /// </summary>
    void Return();
}
