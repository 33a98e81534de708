using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace Dravario.D7;

/// <summary>
/// Reads the entries of a seven file one at a time through a buffer of the file; entries split
/// into several fragments are merged into a scratch buffer.
/// </summary>
internal sealed class EntryCursor
{
    private readonly SafeFileHandle _file;
    private long _length;
    private byte[] _io;
    private long _base;
    private int _count;
    private byte[] _entry;

    public EntryCursor(SafeFileHandle file, long length) {
        _file = file;
        _length = length;
        _io = new byte[64 * 1024];
        _entry = new byte[64 * 1024];
    }

    public long Length => _length;

    /// <summary>The offset of the first fragment of the entry <see cref="Read"/> last looked at,
    /// or <c>-1</c> when none began.</summary>
    public long Begin { get; private set; }

    /// <summary>
    /// Reads the entry at an offset, refilling or growing the buffer as needed. The span stays
    /// valid until the next <see cref="Read"/>; <paramref name="next"/> gets the next entry's offset.
    /// <para><c>false</c> when the file ends before the entry does.</para>
    /// </summary>
    public unsafe bool Read(long offset, out ReadOnlySpan<byte> entry, out long next) {
        entry = default;
        next = offset;
        if (offset >= _length) return false;
        if (offset < _base || offset >= _base + _count) Fill(offset);

        while (true) {
            int len; byte* p;
            fixed (byte* buf = _io) {
                len = Seven.ReadEntry(buf, _count, _base, offset, ref _entry, out p, out next, out var begin);
                Begin = begin;

                if (len >= 0) {
                    entry = p is not null ? new ReadOnlySpan<byte>(_io, (int)(p - buf), len) : new ReadOnlySpan<byte>(_entry, 0, len);
                    return true;
                }
            }

            if (_base + _count >= _length) return false;
            if (next == _base) Array.Resize(ref _io, _io.Length * 2); // the entry won't fit: read further
            offset = next; Fill(offset);
        }
    }

    private void Fill(long offset) {
        _base = offset;
        var want = (int)Math.Min(_io.Length, _length - offset);
        _count = Seven.ReadAt(_file, _io.AsSpan(0, want), offset);
        if (_count < want) _length = offset + _count; // the file shrank; count what is there
    }
}

/// <summary>
/// Reads the entries of a seven file, whose fragments never cross a block, and the varint-based
/// wire format of their payload messages.
/// </summary>
internal static class Seven
{
    /// <summary>The kind of an entry's payload message, by its field number.</summary>
    public enum Kind { None, Header, Data, Index, Epilogue }
    public const int Block = 16 * 1024;
    public const int BlockMask = Block - 1;
    public const int FragmentBegin = 0x8000; // a fragment's header flags, above its 14-bit length
    public const int FragmentEnd = 0x4000;
    public const int MaxEntry = 16 * 1024 * 1024; // the largest entry read
    public const int DefaultBytesPerPage = 16 * 1024;
    public const string HeaderSignature = "D7 Photons Data";
    public const string EpilogueSignature = "End of D7 Photons Data File";
    public const string GlobalIndexAttribute = "tnVQlJA4HJWz62GElZ20ZVgf6ac";

    /// <summary>
    /// Reads the entry at an offset from a buffer holding the file from <paramref name="srcBase"/>
    /// on, following the two-byte headers of its fragments; fragments before the first beginning
    /// one are skipped, and a block's last single byte is passed over. <para>
    /// <paramref name="begin"/>: the offset of the first beginning fragment, else <c>-1</c>.
    /// <paramref name="data"/>: the payload in the buffer for a single-fragment entry, else
    /// <c>null</c> and the payload merged into <paramref name="buf"/>.</para><para>
    /// <paramref name="next"/>: the next entry's offset, or where to restart when the buffer
    /// ends first.</para>
    /// </summary>
    /// <returns>The payload's length, or <c>-1</c> when the buffer ends before the entry.</returns>
    public static unsafe int ReadEntry(byte* src, long srcLen, long srcBase,
        long offset, ref byte[] buf, out byte* data, out long next, out long begin) {
        var at = offset - srcBase;
        var block = (int)(offset & BlockMask);
        begin = -1;
        var len = 0;
        data = null;

        while (len < MaxEntry) {
            var fragment = at;
            if (Block - block == 1) { at += 1; block = 0; }
            if (srcLen - at < 2) { next = begin >= 0 ? begin : srcBase + fragment; return -1; }
            var h = src[at] | src[at + 1] << 8;
            at += 2;
            block = block + 2 & BlockMask;

            var start = (h & FragmentBegin) != 0;
            var last = (h & FragmentEnd) != 0;
            var n = h & BlockMask;
            if (begin >= 0 && start) throw new InvalidDataException($"a fragment begins inside the entry at {begin}");
            if (block + n > Block) throw new InvalidDataException($"a fragment crosses the block at {srcBase + at - 2}");
            block = block + n & BlockMask;
            if (begin < 0 && !start) { if (srcLen - at < n) { next = srcBase + fragment; return -1; } at += n; continue; } // may begin further

            if (begin < 0) begin = srcBase + at - 2;
            if (srcLen - at < n) { next = begin; return -1; } // the payload is cut off
            if (start && last) { data = src + at; next = srcBase + at + n; return n; } // zero-copy

            if (len + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, len + n));
            new ReadOnlySpan<byte>(src + at, n).CopyTo(buf.AsSpan(len));
            len += n; at += n;
            if (last) { next = srcBase + at; return len; }
        }
        throw new InvalidDataException($"the entry at {begin} runs to {MaxEntry / 1024 / 1024} MB");
    }

    /// <summary>The payload message kind among its fields and that message's offsets.</summary>
    public unsafe static Kind Payload(byte* p, int len, out byte* message, out byte* end) {
        var limit = p + len;
        var kind = Kind.None;
        message = end = null;
        while (p < limit) {
            var tag = Varint(ref p, limit);
            if ((tag & 7) == 2 && tag >> 3 is >= 1 and <= 4) {
                var e = Len(ref p, limit);
                kind = (Kind)(tag >> 3); message = p; end = e; p = e;
            } else Skip(ref p, limit, tag);
        }
        return kind;
    }

    /// <summary>Reads a varint, seven bits a group LSB-first, of at most ten bytes.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe ulong Varint(ref byte* p, byte* end) {
        ulong v = 0;
        for (var s = 0; s < 64; s += 7) {
            if (p >= end) TooShort();
            byte b = *p++;
            v |= (ulong)(b & 0x7F) << s;
            if (b < 0x80) return v;
        }
        throw new InvalidDataException("a varint longer than ten bytes");
    }

    /// <summary>Reads a field's length and returns its bytes' end, failing if it runs past the message.</summary>
    public unsafe static byte* Len(ref byte* p, byte* end) {
        var len = Varint(ref p, end);
        if (len > (ulong)(end - p)) TooShort();
        return p + len;
    }

    /// <summary>Undoes the zigzag mapping of a signed varint, which keeps the sign in the low bit.</summary>
    public static long ZigZag(ulong v) => (long)(v >>> 1) ^ -(long)(v & 1);

    /// <summary>Skips an unrecognized field: a varint, a fixed int or float, or a length-delimited message.</summary>
    public unsafe static void Skip(ref byte* p, byte* end, ulong tag) {
        switch ((int)(tag & 7)) {
        case 0: Varint(ref p, end); break;
        case 1: if (end - p < 8) TooShort(); p += 8; break;
        case 2: p = Len(ref p, end); break;
        case 5: if (end - p < 4) TooShort(); p += 4; break;
        default: throw new InvalidDataException($"wire type {tag & 7}");
        }
    }

    public unsafe static string Str(ref byte* p, byte* end) {
        var e = Len(ref p, end);
        var s = System.Text.Encoding.UTF8.GetString(p, (int)(e - p));
        p = e;
        return s;
    }

    /// <summary>Reads until the range is full or the file ends, returning the bytes read.</summary>
    public static int ReadAt(Microsoft.Win32.SafeHandles.SafeFileHandle file, Span<byte> buffer, long offset) {
        var done = 0;
        while (done < buffer.Length) {
            var n = RandomAccess.Read(file, buffer[done..], offset + done);
            if (n == 0) break;
            done += n;
        }
        return done;
    }

    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void TooShort() => throw new InvalidDataException("a field runs past its message");
}
