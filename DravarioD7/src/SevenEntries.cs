namespace Dravario.D7;

/// <summary>
/// Builds the payload messages of a seven file's header, epilogue and global index entries.
/// </summary>
internal static class SevenEntries
{
    public const int IndexStep = 512;
    public const int VersionPatch = 2;
    public const long SplitAt = 12 * 1024 * 1024;

    /// <summary>The header entry: the signature, the format fields and one message per dataset
    /// with its name, type and sizes.</summary>
    public static byte[] Header(IReadOnlyList<Dataset> toc) {
        var inner = new Proto();
        inner.String(1, Seven.HeaderSignature);
        inner.Varint(2, 1);
        inner.Varint(4, VersionPatch);
        inner.Varint(6, IndexStep);

        foreach (var ds in toc) {
            var entry = new Proto();
            entry.String(1, ds.Name);
            // Varint omits zero, so a type whose value is 0 writes no field.
            entry.Varint(2, (byte)ds.Type);
            var sizes = new Proto(); // the first dimension is written as 0
            // Raw, unlike Varint, writes the zero, so the run keeps one varint per dimension.
            sizes.Raw(0);
            for (var i = 1; i < ds.Dims.Length; i++) sizes.Raw((ulong)ds.Dims[i]);
            entry.Bytes(3, sizes.Span); // the sizes as a length-delimited run of varints
            inner.Bytes(7, entry.Span);
        }

        var outer = new Proto();
        // The header is field 1 of the entry payload. The epilogue uses field 4, an index field 3
        // and an encoded page field 2.
        outer.Bytes(1, inner.Span);
        return outer.ToArray();
    }

    /// <summary>
    /// An epilogue entry's message, <c>globalIndexOffset</c> and an identifying signature.
    /// </summary>
    public static byte[] Epilogue(long globalIndexOffset) {
        var inner = new Proto();
        inner.Varint(1, (ulong)globalIndexOffset);
        inner.String(2, Seven.EpilogueSignature);
        var outer = new Proto();
        outer.Bytes(4, inner.Span);
        return outer.ToArray();
    }

    /// <summary>
    /// The global index as one entry, or, when its estimated size reaches <paramref name="splitAt"/>,
    /// as entries of attributes followed by entries of pages, each below that size.
    /// </summary>
    /// <param name="attributes">Key and value attribute pairs.</param>
    public static List<byte[]> GlobalIndex(List<(uint Id, long Offset)> pages,
        IReadOnlyList<(byte[] Key, byte[] Value)> attributes, long splitAt = SplitAt) {
        // The estimate counts 12 bytes per page plus the raw key and value lengths, without tags
        // or length prefixes.
        var content = 12L * pages.Count;
        foreach (var (key, value) in attributes) content += key.Length + value.Length;
        if (content < splitAt) return [Index(pages, 0, pages.Count, attributes)];

        var entries = new List<byte[]>();
        var pairs = new List<(byte[], byte[])>();
        var size = 0L;
        foreach (var (key, value) in attributes) {
            var pair = key.Length + value.Length;
            // A group is closed before a pair would bring it to splitAt. A pair that alone reaches
            // splitAt still forms a group of its own, because a group is only closed when it is
            // nonempty.
            if (size + pair >= splitAt && pairs.Count > 0) {
                entries.Add(Index(pages, 0, 0, pairs));
                pairs.Clear();
                size = 0;
            }
            pairs.Add((key, value));
            size += pair;
        }
        if (size > 0) entries.Add(Index(pages, 0, 0, pairs));

        var first = 0;
        size = 0;
        for (var k = 0; k < pages.Count; k++) {
            size += 12; // a page's estimated share of the index
            // With the default 12 MiB this closes an entry every 1,048,576 pages, since 12 ×
            // 1,048,576 = 12,582,912.
            if (size >= splitAt) {
                entries.Add(Index(pages, first, k + 1 - first, Array.Empty<(byte[], byte[])>()));
                first = k + 1;
                size = 0;
            }
        }
        // When the page count is an exact multiple, nothing is left here.
        if (size > 0) entries.Add(Index(pages, first, pages.Count - first, Array.Empty<(byte[], byte[])>()));
        return entries;
    }

    /// <summary>An index entry's message holding <paramref name="count"/> pages from
    /// <paramref name="from"/> on, each with its identifier and offset, and the attribute pairs.</summary>
    public static unsafe byte[] Index(List<(uint Id, long Offset)> pages, int from,
        int count, IReadOnlyList<(byte[] Key, byte[] Value)> attributes) {
        // The first pass sizes the message exactly, so the array is allocated once. Info and Pair
        // must match the bytes the second pass writes.
        var inner = 0L;
        for (var i = from; i < from + count; i++) {
            var (id, offset) = pages[i];
            var n = Info(id, offset);
            inner += 1 + Encode.Length((ulong)n) + n;
        }
        foreach (var (key, value) in attributes) {
            var n = Pair(key, value);
            inner += 1 + Encode.Length((ulong)n) + n;
        }

        // This holds one byte for tag 26, then the length varint and the message.
        var bytes = new byte[1 + Encode.Length((ulong)inner) + inner];
        fixed (byte* q0 = bytes) {
            var q = q0;
            *q++ = 26; // field 3, length-delimited
            q = Encode.Put(q, (ulong)inner);
            for (var i = from; i < from + count; i++) {
                var (id, offset) = pages[i];
                *q++ = 10; // a page's message; zero values omitted
                q = Encode.Put(q, (ulong)Info(id, offset));
                // Omitting a zero id and offset here must mirror Info.
                if (id != 0) { *q++ = 8; q = Encode.Put(q, id); }
                if (offset != 0) { *q++ = 16; q = Encode.Put(q, (ulong)offset); }
            }
            foreach (var (key, value) in attributes) {
                *q++ = 18;
                q = Encode.Put(q, (ulong)Pair(key, value));
                q = Field(q, 10, key);
                q = Field(q, 18, value);
            }
        }
        return bytes;
    }

    /// <summary>a page message's size: its identifier and its offset.</summary>
    private static int Info(uint id, long offset) =>
        (id != 0 ? 1 + Encode.Length(id) : 0) + (offset != 0 ? 1 + Encode.Length((ulong)offset) : 0);

    /// <summary>
    /// This is two tag bytes, 10 and 18, plus each length varint and its bytes.
    /// </summary>
    private static int Pair(byte[] key, byte[] value) =>
        2 + Encode.Length((ulong)key.Length) + key.Length + Encode.Length((ulong)value.Length) + value.Length;

    private static unsafe byte* Field(byte* q, byte tag, byte[] bytes) {
        *q++ = tag;
        q = Encode.Put(q, (ulong)bytes.Length);
        bytes.CopyTo(new Span<byte>(q, bytes.Length));
        return q + bytes.Length;
    }

    // An append-only writer of protocol buffer fields.
    private sealed class Proto()
    {
        private byte[] _b = new byte[256];
        private int _n;

        /// <summary>
        /// This is a view of the current array. A later write that grows it leaves the view on the
        /// old array.
        /// </summary>
        public ReadOnlySpan<byte> Span => _b.AsSpan(0, _n);

        public byte[] ToArray() => _b[.._n];

        public unsafe void Raw(ulong v) {
            // A ulong's longest varint takes 10 bytes.
            Ensure(10);
            fixed (byte* p = _b) _n = (int)(Encode.Put(p + _n, v) - p);
        }

        public void Varint(int field, ulong v) {
            if (v == 0) return; // omits zero
            Raw((ulong)(field << 3));
            Raw(v);
        }

        public void String(int field, string s) {
            // An empty string writes no field, while Bytes always writes a tag and a length, even
            // for an empty span.
            if (s.Length > 0) Bytes(field, System.Text.Encoding.UTF8.GetBytes(s));
        }

        public void Bytes(int field, ReadOnlySpan<byte> bytes) {
            Raw((ulong)(field << 3 | 2));
            Raw((ulong)bytes.Length);
            Ensure(bytes.Length);
            bytes.CopyTo(_b.AsSpan(_n));
            _n += bytes.Length;
        }

        private void Ensure(int more) {
            // The buffer doubles, or jumps straight to the needed size when that is larger.
            if (_n + more > _b.Length) Array.Resize(ref _b, Math.Max(_b.Length * 2, _n + more));
        }
    }
}
