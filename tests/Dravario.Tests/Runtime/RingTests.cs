/*
 * Checks BroadcastRing. Every reader leases each published chunk, and the ring calls Return once
 * per chunk only after every reader has disposed its lease. Leases must be disposed in the order
 * they were read. A reader whose lag passes its evictionLag is evicted and then throws. A full
 * ring drops or advances according to RingFullMode, and disposing the ring makes reads throw.
 */
using Dravario.Runtime.RingBuffer;
using Xunit;

namespace Dravario.Tests.Runtime;

public class RingTests
{
    /// <summary>
    /// Counts Return calls so tests can see exactly how often the ring gave a chunk back.
    /// </summary>
    sealed class Chunk(int id) : IRingBufferChunk
    {
        public int Id { get; } = id;
        public int Returned;
        public void Return() => Returned++;
    }

    [Fact]
    public void EveryReaderLeasesEachChunkAndTheRingReturnsItOnceAllAreDone()
    {
        using var ring = BroadcastRing.Create<Chunk>(4);
        using var fast = ring.CreateReader("fast");
        using var slow = ring.CreateReader("slow");
        Chunk[] chunks = [new(0), new(1), new(2)];
        foreach (var chunk in chunks) ring.Publish(chunk);

        using (var lease = fast.TryRead(2)!)
            Assert.Equal([0, 1], lease.Select(c => c.Id));
        // Two of three chunks were read, so one remains.
        Assert.Equal(1, fast.Lag);
        // Nothing comes back yet, because slow has leased none.
        Assert.All(chunks, c => Assert.Equal(0, c.Returned));

        var first = slow.TryRead(1)!;
        // With no count, TryRead takes everything left: chunks 1 and 2.
        var second = slow.TryRead()!;
        Assert.Equal(2, second.Count);
        Assert.Throws<InvalidOperationException>(second.Dispose);   // leases go in the order read
        first.Dispose();
        second.Dispose();
        // Chunks 0 and 1 are now released by both readers and returned once each. Fast has not
        // read chunk 2.
        Assert.Equal([1, 1, 0], chunks.Select(c => c.Returned));
        Assert.Null(slow.TryRead());
        Assert.Equal(2, fast.Read().Single().Id);
    }

    [Fact]
    public void AReaderTooFarBehindIsEvicted()
    {
        using var ring = BroadcastRing.Create<Chunk>(8);
        using var lagging = ring.CreateReader("lagging", evictionLag: 2);
        using var keeping = ring.CreateReader("keeping");
        // The third publish puts lagging 3 behind, past its evictionLag of 2, while keeping still
        // gets all three.
        for (var i = 0; i < 3; i++) ring.Publish(new Chunk(i));

        Assert.True(lagging.IsEvicted);
        var evicted = Assert.Throws<RingReaderEvictedException>(() => lagging.TryRead());
        Assert.Equal("lagging", evicted.ReaderName);
        Assert.Equal(3, evicted.Lag);
        Assert.Equal(3, keeping.TryRead()!.Count);
    }

    [Fact]
    public void AFullRingDropsOrAdvancesByItsMode()
    {
        using var dropping = BroadcastRing.Create<Chunk>(1, RingFullMode.DropNewest);
        using var reader = dropping.CreateReader("r");
        dropping.Publish(new Chunk(0));
        var dropped = new Chunk(1);
        // In DropNewest mode the full ring refuses chunk 1 and returns it immediately, although no
        // reader saw it.
        dropping.Publish(dropped);
        Assert.Equal(1, dropping.DroppedChunks);
        Assert.Equal(1, dropped.Returned);

        using var advancing = BroadcastRing.Create<Chunk>(1);
        using var behind = advancing.CreateReader("behind");
        advancing.Publish(new Chunk(0));
        // Without a mode, the one-slot ring advances past chunk 0, so the reader behind it sees
        // only chunk 1.
        advancing.Publish(new Chunk(1));
        Assert.Equal(1, behind.TryRead()!.Single().Id);

        // Disposing the ring while a reader is still open makes that reader's reads throw.
        advancing.Dispose();
        Assert.Throws<ObjectDisposedException>(() => behind.TryRead());
    }
}
