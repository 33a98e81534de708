/*
 * Builds a new dataset file as an append-only log. Datasets are declared first; each append then
 * copies values into a per-dataset page buffer, and every full page is encoded and appended as one
 * entry. The header goes out at the first append, so CreateDataset is refused from then on. Each
 * entry's offset is kept twice: in a running list, written as an index whenever the log crosses an
 * IndexSpan boundary, and in a global list that Dispose writes with the attributes, an epilogue
 * and the final seal. The stateful public calls take one lock, and the optional parallel path only
 * encodes pages, before the serial framing.
 */
using System.Buffers;
using System.Text;

namespace Dravario.D7;

/// <summary>Appends datasets to a new dataset file; values fold into pages as they arrive.</summary>
public sealed class D7FileWriter : D7File
{
    /// <summary>
    /// Size of each dataset's open page in bytes; a full page is encoded as one entry.
    /// </summary>
    const int PageBytes = Seven.DefaultBytesPerPage;
    /// <summary>
    /// Byte span of the log between running indexes, and also the upper bound on one attribute's
    /// UTF-8 key plus value.
    /// </summary>
    const long IndexSpan = 8388608;
    /// <summary>
    /// Reserved name that only Finish adds to the global index's attributes, which is why the
    /// indexer refuses it.
    /// </summary>
    const string Marker = Seven.GlobalIndexAttribute;

    readonly string _path;
    readonly SevenLog _log;
    readonly Lock _lock = new();
    /// <summary>
    /// Columns in creation order; a column's position here is its dataset id.
    /// </summary>
    readonly List<Column> _toc = [];
    /// <summary>
    /// Columns by normalized name, plus every other spelling Find has resolved.
    /// </summary>
    readonly Dictionary<string, Column> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Entry offsets since the last running index; cleared each time one is written.
    /// </summary>
    readonly List<(uint Id, long Off)> _running = [];
    /// <summary>
    /// Every entry offset of the file, kept until Finish writes the global index.
    /// </summary>
    readonly List<(uint Id, long Off)> _global = [];
    /// <summary>
    /// Attributes set since the last running index, written with it and then cleared.
    /// </summary>
    readonly SortedDictionary<string, string> _runningAttributes = new(StringComparer.Ordinal);
    /// <summary>
    /// Serial encode buffer shared by all columns, big enough for one encoded page; used only under
    /// the lock.
    /// </summary>
    readonly byte[] _entry = new byte[Encode.Capacity(PageBytes)];
    /// <summary>
    /// Set once the header is appended; from then on no dataset can be created.
    /// </summary>
    bool _headerWritten;
    bool _closed;

    /// <summary>Values from which a parallel append encodes its full pages in parallel.</summary>
    internal long ParallelFrom = 32 * 1024;

    /// <summary>The split size handed to the global index when finishing.</summary>
    internal long SplitAt = SevenEntries.SplitAt;

    /// <summary>Signalled once for a page an ongoing append encoded in parallel.</summary>
    internal Action PageEncoded;

    /// <summary>Sets an action called before each frame goes to the file.</summary>
    internal Action<long> BeforeWrite { set => _log.BeforeWrite = value; }

    /// <summary>Creates a new dataset file; an existing path fails.</summary>
    public D7FileWriter(string filename)
    {
        _path = filename;
        // CreateNew makes an existing path fail here; other handles may read the file while it is
        // written.
        _log = new SevenLog(File.OpenHandle(
            filename, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
    }

    /// <summary>Gets or sets a global attribute; a set one also goes with the next running index.</summary>
    public string this[string attribute]
    {
        get { using (_lock.EnterScope()) return _attributes[attribute]; }
        set
        {
            using (_lock.EnterScope())
            {
                Check();
                ArgumentNullException.ThrowIfNull(attribute);
                ArgumentNullException.ThrowIfNull(value);
                if (attribute == Marker)
                    throw new ArgumentException("The global index's marker is no attribute.",
                        nameof(attribute));
                // The limit covers key and value together in UTF-8 bytes, e.g. a 3-byte key with a
                // 5-byte value counts 8.
                var size = Encoding.UTF8.GetByteCount(attribute)
                           + Encoding.UTF8.GetByteCount(value);
                if (size > IndexSpan)
                    throw new ArgumentException($"An attribute of {size} bytes; at most " +
                                                $"{IndexSpan}.", nameof(value));
                // Stored twice: the global map feeds Finish, the running map goes with the next
                // running index.
                _attributes[attribute] = value;
                _runningAttributes[attribute] = value;
            }
        }
    }

    /// <summary>Creates a dataset; dims have their first, unsized dimension omitted.</summary>
    public void CreateDataset<T>(string name, params int[] dims) where T : unmanaged =>
        CreateDataset(name, typeof(T), dims);

    /// <summary>Creates a dataset; dims have their first, unsized dimension omitted.</summary>
    public void CreateDataset(string name, Type type, params int[] dims)
    {
        using (_lock.EnterScope())
        {
            Check();
            if (_headerWritten)
                throw new InvalidOperationException(
                    "Datasets are created before the first append.");
            var code = Code(type) ?? throw new ArgumentException(
                $"Unsupported dataset type: {type}", nameof(type));
            // dims leaves out the growing first dimension, so two given dims make rank 3.
            if (dims.Length > 2)
                throw new ArgumentException(
                    $"A dataset of rank {dims.Length + 1}; at most 3.", nameof(dims));
            // The product of the given dims is the values per item, e.g. dims [4, 3] give 12; it
            // must fit an int.
            long items = 1;
            foreach (var d in dims)
            {
                if (d < 1) throw new ArgumentException($"A dimension of {d}.", nameof(dims));
                items *= d;
            }
            if (items > int.MaxValue)
                throw new ArgumentException($"Items of {items} values.", nameof(dims));
            var full = Normalize(name);
            if (_datasets.ContainsKey(full))
                throw new ArgumentException($"Dataset '{full}' exists in {_path}.", nameof(name));
            // A leading 0 stands for the growing first dimension, which Append raises in the info.
            var all = new List<long> { 0 };
            all.AddRange(dims.Select(d => (long)d));
            // The id is the column's position in _toc, so ids run 0, 1, 2 in creation order.
            var column = new Column(new Dataset(full, (uint)_toc.Count, code, all.ToArray()),
                new D7DatasetInfo { Name = full, Type = type,
                    Dims = [.. all] });
            _toc.Add(column);
            _byName[full] = column;
            _datasets[full] = column.Info;
        }
    }

    /// <summary>Appends a whole array; only whole items may be appended.</summary>
    public void Append<T>(T[] buffer, string dataset, ParallelOptions options = null)
        where T : unmanaged => Append<T>((ReadOnlySpan<T>)buffer, dataset, options);

    /// <summary>Appends a whole memory; only whole items may be appended.</summary>
    public void Append<T>(ReadOnlyMemory<T> buffer, string dataset, ParallelOptions options = null)
        where T : unmanaged => Append<T>(buffer.Span, dataset, options);

    /// <summary>Appends a whole span; only whole items may be appended.</summary>
    public unsafe void Append<T>(ReadOnlySpan<T> buffer, string dataset,
                                 ParallelOptions options = null) where T : unmanaged
    {
        using (_lock.EnterScope())
        {
            Check();
            var column = Find(dataset);
            // The element type must match exactly, so int values for a uint dataset fail though
            // their sizes agree.
            if (typeof(T) != column.Ds.ClrType)
                throw new ArgumentException(
                    $"Dataset '{column.Ds.Name}' is of type '{column.Ds.ClrType}', " +
                    $"but the provided buffer is of type '{typeof(T)}'.");
            // E.g. for items of 4 values, 10 values fail while 12 give 3 items.
            if (buffer.Length % column.Ds.ItemElems != 0)
                throw new ArgumentException($"{buffer.Length} values are no whole items of " +
                                            $"{column.Ds.ItemElems}.", nameof(buffer));
            fixed (T* first = buffer)
            {
                AppendBytes(column, (byte*)first, (long)buffer.Length * sizeof(T), options);
            }
            // The item count is raised only after AppendBytes returns.
            column.Info.Dims[0] += buffer.Length / column.Ds.ItemElems;
        }
    }

    /// <summary>Flushes and finishes the file; an unwritable one is left as it is.</summary>
    protected override void Dispose(bool disposing)
    {
        // Without disposing nothing happens; the file is finished only through Dispose().
        if (!disposing) return;
        using (_lock.EnterScope())
        {
            if (_closed) return;
            // Closed is set before Finish, so a second Dispose, or one after a throwing Finish,
            // does nothing.
            _closed = true;
            try
            {
                // A failed log is not finished, but it is still disposed below.
                if (!_log.Failed) Finish();
            }
            finally
            {
                _log.Dispose();
            }
        }
    }

    /// <summary>
    /// Splits the bytes into room, which tops up a partly filled open page, whole pages taken
    /// straight from the source, and a tail left in the open page. E.g. with P bytes per page, an
    /// open page holding P-100 bytes and 100+2P+30 incoming bytes give room 100 (completing and
    /// emitting that page), pages 2 and tail 30. With an empty open page room is 0, so whole pages
    /// skip the copy.
    /// </summary>
    unsafe void AppendBytes(Column c, byte* p, long bytes, ParallelOptions options)
    {
        var room = c.PageLen > 0 ? (int)Math.Min(PageBytes - c.PageLen, bytes) : 0;
        var pages = (bytes - room) / PageBytes;
        (byte[] Buf, int Pos, int Len)[] encoded = null;
        if (options is not null)
        {
            // Cancellation is checked before anything is written, so a cancelled append leaves the
            // file and pages as they were.
            options.CancellationToken.ThrowIfCancellationRequested();
            // The threshold counts values, not bytes: whole pages times the values a page holds.
            if (pages * (PageBytes / c.Ds.ElemBytes) >= ParallelFrom)
                encoded = EncodeAll(c, p + room, (int)pages, options);
        }
        try
        {
            // The header has to precede the first entry in the log.
            EnsureHeader();
            if (room > 0)
            {
                new ReadOnlySpan<byte>(p, room).CopyTo(c.Page.AsSpan(c.PageLen));
                c.PageLen += room;
                // A page completed by room is emitted before the whole pages, so entries follow
                // the values' order.
                if (c.PageLen == PageBytes)
                {
                    fixed (byte* s = c.Page) Emit(c, s, PageBytes);
                    c.PageLen = 0;
                }
            }
            var first = p + room;
            for (long q = 0; q < pages; q++)
            {
                if (encoded is null) Emit(c, first + q * PageBytes, PageBytes);
                else
                {
                    var frame = encoded[q];
                    Frame(c, frame.Buf.AsSpan(frame.Pos, frame.Len));
                    // Each buffer goes back once framed and its slot is cleared, so the finally
                    // block cannot return it again.
                    ArrayPool<byte>.Shared.Return(frame.Buf);
                    encoded[q] = default;
                }
            }
            // Always less than a page, since all whole pages went out above.
            var tail = (int)(bytes - room - pages * PageBytes);
            new ReadOnlySpan<byte>(first + pages * PageBytes, tail)
                .CopyTo(c.Page.AsSpan(c.PageLen));
            c.PageLen += tail;
        }
        finally
        {
            // After a failure the buffers not yet framed go back to the pool.
            if (encoded is not null) Return(encoded);
        }
    }

    /// <summary>Encodes an append's full pages in parallel; the caller returns the buffers.</summary>
    unsafe (byte[] Buf, int Pos, int Len)[] EncodeAll(
        Column c, byte* first, int pages, ParallelOptions options)
    {
        var encoded = new (byte[] Buf, int Pos, int Len)[pages];
        var cap = Encode.Capacity(PageBytes);
        try
        {
            // Each page encodes into its own rented buffer, stored by index so framing keeps the
            // page order.
            Parallel.For(0, pages, options, i =>
            {
                var buf = ArrayPool<byte>.Shared.Rent(cap);
                fixed (byte* dst = buf)
                {
                    var (pos, len) = Encode.Page(c.Ds, first + (long)i * PageBytes, PageBytes, dst);
                    encoded[i] = (buf, pos, len);
                }
                PageEncoded?.Invoke();
            });
        }
        catch
        {
            // On failure or cancellation the buffers rented so far go back before rethrowing;
            // empty slots are skipped by Return.
            Return(encoded);
            throw;
        }
        return encoded;
    }

    static void Return((byte[] Buf, int Pos, int Len)[] encoded)
    {
        foreach (var frame in encoded)
            if (frame.Buf is not null) ArrayPool<byte>.Shared.Return(frame.Buf);
    }

    /// <summary>
    /// Encodes one page into _entry and frames it; bytes is below a page only when Finish flushes a
    /// partial page.
    /// </summary>
    unsafe void Emit(Column c, byte* page, int bytes)
    {
        fixed (byte* dst = _entry)
        {
            var (pos, len) = Encode.Page(c.Ds, page, bytes, dst);
            Frame(c, _entry.AsSpan(pos, len));
        }
    }

    /// <summary>Frames a finished entry, storing an index if a snapshot fills.</summary>
    void Frame(Column c, ReadOnlySpan<byte> entry)
    {
        // The entry's start offset, recorded for both indexes.
        var pos = _log.Size;
        _log.Append(entry);
        _running.Add((c.Ds.Id, pos));
        _global.Add((c.Ds.Id, pos));
        // An index follows only when the entry crossed an IndexSpan multiple, e.g. an entry from
        // 8388000 to 8390000 crosses 8388608.
        if (pos / IndexSpan == _log.Size / IndexSpan) return;
        // The running index lists the entries since the previous one, with the attributes set
        // since then, and lands right after the crossing entry.
        _log.Append(SevenEntries.Index(_running, 0, _running.Count,
            Pairs(_runningAttributes)));
        _running.Clear();
        _runningAttributes.Clear();
    }

    /// <summary>Writes the header at the first append, when all definitions exist.</summary>
    void EnsureHeader()
    {
        if (_headerWritten) return;
        _headerWritten = true;
        _log.Append(SevenEntries.Header([.. _toc.Select(c => c.Ds)]));
    }

    /// <summary>Flushes the open pages, global index and epilogue, and seals the file.</summary>
    unsafe void Finish()
    {
        EnsureHeader();
        // Open pages flush in ordinal order of their UTF-8 name bytes, not in creation order.
        var order = Comparer<byte[]>.Create((a, b) => a.AsSpan().SequenceCompareTo(b));
        foreach (var c in _toc.OrderBy(c => c.Utf8Name, order))
        {
            if (c.PageLen == 0) continue;
            fixed (byte* p = c.Page) Emit(c, p, c.PageLen);
            c.PageLen = 0;
        }
        // Offset where the global index starts; the epilogue records it.
        var epilogue = _log.Size;
        // All attributes plus the marker, in ordinal key order.
        var attributes = Pairs(
            new SortedDictionary<string, string>(_attributes, StringComparer.Ordinal)
            { [Marker] = Marker });
        foreach (var entry in SevenEntries.GlobalIndex(_global, attributes, SplitAt))
            _log.Append(entry);
        _log.PadToBlock();
        _log.Append(SevenEntries.Epilogue(epilogue));
        _log.Finish();
    }

    /// <summary>
    /// UTF-8 key and value byte pairs, in the dictionary's ordinal key order.
    /// </summary>
    static List<(byte[], byte[])> Pairs(SortedDictionary<string, string> attributes) =>
        attributes.Select(a => (Encoding.UTF8.GetBytes(a.Key), Encoding.UTF8.GetBytes(a.Value))).ToList();

    /// <summary>Throws once the file is closed or its log failed.</summary>
    void Check()
    {
        ObjectDisposedException.ThrowIf(_closed, this);
        _log.ThrowIfFailed();
    }

    /// <summary>The dataset by name or by its normalized name; cached.</summary>
    Column Find(string dataset)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        // An exact hit returns at once; otherwise the normalized spelling is looked up and then
        // cached under the caller's spelling.
        if (_byName.TryGetValue(dataset, out var hit)) return hit;
        var normal = Normal(dataset);
        if (normal is null || !_byName.TryGetValue(normal, out hit))
            throw new ArgumentException($"No dataset '{dataset}' in {_path}.", nameof(dataset));
        _byName[dataset] = hit;
        return hit;
    }

    static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return Normal(name) ?? throw new ArgumentException(
            "'" + name + "' names no dataset under the root.", nameof(name));
    }

    /// <summary>The name's members as a rooted path; null for none or a network path.</summary>
    static string Normal(string name)
    {
        // E.g. "a//b\c" gives "/a/b/c"; "" or "/" give null, as does a name starting with two
        // backslashes.
        var members = name.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return members.Length > 0 && !name.StartsWith("\\\\", StringComparison.Ordinal)
            ? "/" + string.Join('/', members) : null;
    }

    /// <summary>
    /// Maps the ten supported CLR types to type codes; any other type gives null, which
    /// CreateDataset rejects.
    /// </summary>
    static SevenType? Code(Type type)
    {
        if (type == typeof(sbyte)) return SevenType.Int8;
        if (type == typeof(short)) return SevenType.Int16;
        if (type == typeof(int)) return SevenType.Int32;
        if (type == typeof(long)) return SevenType.Int64;
        if (type == typeof(byte)) return SevenType.UInt8;
        if (type == typeof(ushort)) return SevenType.UInt16;
        if (type == typeof(uint)) return SevenType.UInt32;
        if (type == typeof(ulong)) return SevenType.UInt64;
        if (type == typeof(float)) return SevenType.Single;
        if (type == typeof(double)) return SevenType.Double;
        return null;
    }

    /// <summary>A dataset plus its info and its open page.</summary>
    sealed class Column
    {
        public readonly Dataset Ds;
        public readonly D7DatasetInfo Info;
        /// <summary>
        /// Name bytes kept for Finish's flush order.
        /// </summary>
        public readonly byte[] Utf8Name;
        public readonly byte[] Page;
        /// <summary>
        /// Filled bytes of Page; reset to 0 each time the page is emitted.
        /// </summary>
        public int PageLen;

        public Column(Dataset ds, D7DatasetInfo info)
        {
            Ds = ds;
            Info = info;
            Utf8Name = Encoding.UTF8.GetBytes(ds.Name);
            Page = new byte[PageBytes];
        }
    }
}
