namespace Dravario.Runtime.RingBuffer;

/// <summary>Factory for single-producer broadcast rings.</summary>
public static class BroadcastRing
{
    /// <summary>Creates a <see cref="IBroadcastRing{T}"/>.</summary>
    /// <param name="capacity">Maximum number of in-flight chunks.</param>
    /// <param name="fullMode">Full policy; defaults to <see cref="RingFullMode.AdvanceSlowest"/>, the right mode for fan-out.</param>
    public static IBroadcastRing<T> Create<T>(int capacity, RingFullMode fullMode = RingFullMode.AdvanceSlowest)
        where T : class, IRingBufferChunk
        => new BroadcastRing<T>(capacity, fullMode);
}

/// <summary>
/// Broadcast implementation. One monitor guards all dictionary/reader state; chunks are returned
/// outside the monitor, so user <see cref="IRingBufferChunk.Return"/> never runs under it.
/// </summary>
internal sealed class BroadcastRing<T> : IBroadcastRing<T> where T : class, IRingBufferChunk
{
    /// <summary>
    /// One monitor guards entries, readers, the bin, head, tail and the drop count; every field
    /// below is read and written under it except _publishing.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by stream position; holds exactly the positions from _tail up to but not including
    /// _head, so Count is the in-flight length compared against Capacity.
    /// </summary>
    private readonly Dictionary<long, Entry> _entries = [];
    private readonly List<RingReader<T>> _active = [];
    /// <summary>
    /// Chunks whose ownership has passed to the ring, collected under the monitor and returned by
    /// DrainBin after it is released.
    /// </summary>
    private readonly List<T> _bin = [];
    private long _head;
    private long _tail;
    private long _droppedChunks;
    private int _publishing;
    private bool _disposed;

    internal BroadcastRing(int capacity, RingFullMode fullMode)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        Capacity = capacity;
        FullMode = fullMode;
    }

    public int Capacity { get; }

    public RingFullMode FullMode { get; }

    public int Length
    {
        get { lock (_gate) return _entries.Count; }
    }

    public long DroppedChunks
    {
        get { lock (_gate) return _droppedChunks; }
    }

    public void Publish(T chunk, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // The exchange lets one Publish in at a time; the flag is cleared in the outer finally, so
        // a throw inside still frees it.
        if (Interlocked.Exchange(ref _publishing, 1) != 0)
        {
            // Not admitted, so the caller still owns the chunk.
            chunk.Return();
            throw new InvalidOperationException("BroadcastRing has a single producer; concurrent Publish is a caller bug");
        }

        try
        {
            // Cancellation pulses the monitor so a producer blocked in Wait mode wakes and sees
            // the token.
            using var registration = cancellationToken.Register(WakeAll);
            try
            {
                lock (_gate)
                {
                    while (true)
                    {
                        // Admit regardless of ownership: on the owned paths the ring returns it.
                        if (_disposed) { _bin.Add(chunk); throw new ObjectDisposedException(nameof(BroadcastRing<T>)); }
                        if (cancellationToken.IsCancellationRequested) { _bin.Add(chunk); cancellationToken.ThrowIfCancellationRequested(); }

                        if (_entries.Count < Capacity) { AdmitLocked(chunk); return; }

                        switch (FullMode)
                        {
                            case RingFullMode.Wait:
                                // Woken by any PulseAll: reclaim, lease release, detach, dispose
                                // or cancellation; the loop re-checks every condition.
                                Monitor.Wait(_gate);
                                break;
                            case RingFullMode.DropNewest:
                                DropLocked(chunk);
                                return;
                            default:
                                // Advancing frees at most one slot per pass; if the tail chunk is
                                // pinned the new chunk is dropped rather than waited for.
                                if (!AdvanceSlowestLocked()) { DropLocked(chunk); return; }
                                break;
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including throws, so chunks binned under the lock are
                // returned outside it.
                DrainBin();
            }
        }
        finally
        {
            Volatile.Write(ref _publishing, 0);
        }
    }

    public IRingReader<T> CreateReader(string name, int? evictionLag = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (evictionLag is { } lag) ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lag);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // New readers start at head: everything published earlier is already owned.
            // (Documented in IBroadcastRing.CreateReader remarks.)
            var reader = new RingReader<T>(this, name, evictionLag) { ReadPos = _head };
            // Readers without an eviction lag can hold back reclaim forever; with the default mode
            // the producer then advances past them.
            _active.Add(reader);
            return reader;
        }
    }

    public void Dispose()
    {
        try
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;

                var unpinned = new List<long>();
                // Pinned chunks stay in _entries; ReleaseLease frees each one when its last pin
                // drops.
                foreach (var (position, entry) in _entries)
                    if (entry.Pins == 0) unpinned.Add(position);
                foreach (var position in unpinned)
                {
                    var entry = _entries[position];
                    _entries.Remove(position);
                    _bin.Add(entry.Chunk);
                }

                // Clearing readers without marking them detached; they still fail on their next
                // read through the disposed check.
                _active.Clear();
                Monitor.PulseAll(_gate);
            }
        }
        finally
        {
            DrainBin();
        }
    }

    // Called by RingReader.TryRead; takes the monitor itself.
    internal RingLease<T>? TryReadCore(RingReader<T> reader, int maxChunks)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxChunks);
        lock (_gate)
        {
            ThrowIfUnreadableLocked(reader);
            return TryReadLocked(reader, maxChunks);
        }
    }

    // Called by RingReader.Read; waits under the monitor until chunks are available.
    internal RingLease<T> ReadCore(RingReader<T> reader, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(WakeAll);
        lock (_gate)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfUnreadableLocked(reader);
                if (TryReadLocked(reader, int.MaxValue) is { } lease) return lease;
                Monitor.Wait(_gate);
            }
        }
    }

    // Releases the lease's pins; after disposal, frees each chunk the moment its last pin drops.
    internal void ReleaseLease(RingLease<T> lease, RingReader<T> reader)
    {
        try
        {
            lock (_gate)
            {
                if (lease.Released) return;
                // Leases are released in FIFO order per reader, so a reader holding two leases
                // must dispose the older first.
                if (reader.Leases.Count == 0 || !ReferenceEquals(reader.Leases.Peek(), lease))
                    throw new InvalidOperationException("ring leases must be disposed in issue order");

                reader.Leases.Dequeue();
                lease.Released = true;

                for (var position = lease.Start; position < lease.End; position++)
                {
                    // The entry is always present: a pinned position is never removed by reclaim,
                    // advance or dispose.
                    var entry = _entries[position];
                    entry.Pins--;
                    if (_disposed && entry.Pins == 0) // Dispose skipped pinned chunks; free them now
                    {
                        _entries.Remove(position);
                        _bin.Add(entry.Chunk);
                    }
                }
                // After disposal nothing is reclaimed by read position; only unpinned chunks were
                // and are freed.
                if (!_disposed) ReclaimLocked();
                Monitor.PulseAll(_gate);
            }
        }
        finally
        {
            DrainBin();
        }
    }

    // Called by RingReader.Dispose; a detached reader no longer holds back reclaim.
    internal void Detach(RingReader<T> reader)
    {
        try
        {
            lock (_gate)
            {
                if (reader.Detached) return;
                reader.Detached = true;
                _active.Remove(reader);
                if (!_disposed) ReclaimLocked();
                Monitor.PulseAll(_gate);
            }
        }
        finally
        {
            DrainBin();
        }
    }

    // Lag is the number of published chunks the reader has not read yet.
    internal long LagOf(RingReader<T> reader) { lock (_gate) return _head - reader.ReadPos; }

    internal bool IsEvictedOf(RingReader<T> reader) { lock (_gate) return reader.Evicted; }

    // Caller must fit the chunk first. Ownership leaves the caller here.
    private void AdmitLocked(T chunk)
    {
        _entries[_head] = new Entry(chunk);
        _head++;

        // Iterates backwards so RemoveAt does not skip the next reader.
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            var reader = _active[i];
            // Example: lag 4, reader at position 10, head becomes 15: 15 - 10 = 5 > 4, so it is
            // evicted. Its pins stay until its leases are released.
            if (reader.EvictionLag is { } lag && _head - reader.ReadPos > lag)
            {
                reader.Evicted = true;
                reader.EvictedLag = _head - reader.ReadPos;
                _active.RemoveAt(i);
            }
        }
        ReclaimLocked();
        Monitor.PulseAll(_gate);
    }

    private void DropLocked(T chunk)
    {
        _droppedChunks++;
        _bin.Add(chunk);
    }

    // False when nothing can advance: empty, or the slowest chunk is still pinned by reading consumers.
    private bool AdvanceSlowestLocked()
    {
        if (_tail == _head) return false;
        var entry = _entries[_tail];
        if (entry.Pins > 0) return false;
        // Readers at the tail are moved forward, so a slow reader silently misses that chunk
        // instead of being evicted.
        foreach (var reader in _active)
            if (reader.ReadPos == _tail) reader.ReadPos++; // unpinned, so nobody is depending on it
        RemoveTailLocked(entry);
        return true;
    }

    // Advance past chunks that are everyone-read and unpinned: single-reader rings and
    // stalled-then-caught-up readers free slots without waiting for a producer.
    private void ReclaimLocked()
    {
        // With no active readers minRead stays at long.MaxValue, so every unpinned chunk is
        // reclaimed at once on admit.
        var minRead = long.MaxValue;
        foreach (var reader in _active)
            minRead = Math.Min(minRead, reader.ReadPos);

        var removed = false;
        while (_tail < _head && _tail < minRead)
        {
            var entry = _entries[_tail];
            // Stops at the first pinned chunk even if later ones are free, keeping entries
            // contiguous from _tail.
            if (entry.Pins > 0) break;
            RemoveTailLocked(entry);
            removed = true;
        }
        if (removed) Monitor.PulseAll(_gate);
    }

    private void RemoveTailLocked(Entry entry)
    {
        _entries.Remove(_tail);
        _tail++;
        _bin.Add(entry.Chunk); // ownership transfers to the bin; another thread may return it
    }

    private void DrainBin()
    {
        T[]? drained = null;
        lock (_gate)
        {
            if (_bin.Count > 0)
            {
                // Copies and clears under the lock so Return, which runs user code, is never
                // called while holding the monitor.
                drained = [.. _bin];
                _bin.Clear();
            }
        }
        if (drained is null) return;
        foreach (var chunk in drained) chunk.Return();
    }

    private RingLease<T>? TryReadLocked(RingReader<T> reader, int maxChunks)
    {
        if (reader.ReadPos == _head) return null;
        // Example: ReadPos 7, head 12, maxChunks 3: end is 10, pins 7, 8 and 9. Pinning before
        // advancing ReadPos keeps those chunks from reclaim.
        var end = Math.Min(_head, reader.ReadPos + maxChunks);
        var count = (int)(end - reader.ReadPos);
        var chunks = new T[count];
        for (var i = 0; i < count; i++)
        {
            var entry = _entries[reader.ReadPos + i];
            entry.Pins++;
            chunks[i] = entry.Chunk;
        }
        var lease = new RingLease<T>(this, reader, reader.ReadPos, end, chunks);
        reader.Leases.Enqueue(lease);
        reader.ReadPos = end;
        return lease;
    }

    private void ThrowIfUnreadableLocked(RingReader<T> reader)
    {
        // Eviction is reported before disposal, so an evicted reader sees its lag even after the
        // ring is disposed.
        if (reader.Evicted)
            throw new RingReaderEvictedException(reader.Name, reader.EvictedLag);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (reader.Detached) throw new ObjectDisposedException(nameof(RingReader<T>));
    }

    private void WakeAll()
    {
        lock (_gate) Monitor.PulseAll(_gate);
    }

    private sealed class Entry(T chunk)
    {
        public readonly T Chunk = chunk;
        public int Pins;
    }
}
