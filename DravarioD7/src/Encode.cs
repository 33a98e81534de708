using System.Runtime.CompilerServices;

namespace Dravario.D7;

/// <summary>
/// Encodes one page of a dataset as a data entry's payload. Integer values store the first value
/// as a zigzag varint and each successor as the zigzag varint of its difference to the one before;
/// other types store their raw bytes.
/// </summary>
internal static class Encode
{
    /// <summary>Bytes kept free before the body for the entry's headers, which are written in
    /// front of it once its size is known.</summary>
    private const int Room = 32;

    /// <summary>The buffer size <see cref="Page"/> needs for a page of <c>bytesPerPage</c> bytes.</summary>
    public static int Capacity(int bytesPerPage) => Room + bytesPerPage / 2 * 3 + 16;

    /// <summary>Encodes a page of <paramref name="bytes"/> bytes at <paramref name="src"/> into
    /// <paramref name="buf"/>, returning the encoding's start in the buffer and its length.</summary>
    public static unsafe (int, int) Page(Dataset ds, byte* src, int bytes, byte* buf) {
        // The body starts Room bytes in, so the headers, whose size is known only once the body is
        // done, can be written backward into the gap in front of it.
        var body = buf + Room;
        long first = 0;
        int tag;

        switch (ds.Type) {
        case SevenType.UInt16: {
            var d = (ushort*)src;
            var n = bytes / 2;
            first = *d;
            // A ushort difference promotes to int, from -65535 to 65535, so its zigzag stays below
            // 2^21 and always takes Put32's short path.
            for (var i = 1; i < n; i++) body = Put32(body, d[i] - d[i - 1]);
            tag = 4; break;
        }
        case SevenType.Int16: {
            var d = (short*)src;
            var n = bytes / 2;
            first = *d;
            for (var i = 1; i < n; i++) body = Put32(body, d[i] - d[i - 1]);
            tag = 4; break;
        }
        case SevenType.Int32 or SevenType.UInt32: {
            var d = (uint*)src;
            var n = bytes / 4;
            // Int32 sign-extends the first value and UInt32 zero-extends it, so each zigzags to
            // its own value.
            first = ds.Type == SevenType.Int32 ? (int)*d : *d;
            for (var i = 1; i < n; i++) body = Put32(body, (int)(d[i] - d[i - 1])); // 2's complement wrap
            tag = 4; break;
        }
        case SevenType.Int64 or SevenType.UInt64: {
            var d = (ulong*)src;
            var n = bytes / 8;
            first = (long)*d;
            for (var i = 1; i < n; i++) {
                var v = (long)(d[i] - d[i - 1]);
                body = Put(body, (ulong)(v << 1 ^ v >> 63));
            }
            tag = 5; break;
        }
        default: { // the raw bytes
            new ReadOnlySpan<byte>(src, bytes).CopyTo(new Span<byte>(body, bytes));
            body += bytes;
            tag = ds.Type switch {
                SevenType.Single => 6,
                SevenType.Double => 7,
                _ => 8,
            };
            break;
        }
        }

        var size = (int)(body - (buf + Room));
        var zig = (ulong)(first << 1 ^ first >> 63);
        var inner = (ds.Id != 0 ? 1 + Length(ds.Id) : 0)
                  + (zig != 0 ? 1 + Length(zig) : 0)
                  + (size > 0 ? 1 + Length((ulong)size) + size : 0);
        // These are the header bytes in front of the body. With Id 1, a zero first value and 100
        // body bytes, inner = 2 + 102 = 104 and outer = 1 + 1 + 104 - 100 = 6.
        var outer = 1 + Length((ulong)inner) + inner - size;

        var q = buf + Room - outer;
        *q++ = 18; q = Put(q, (ulong)inner);
        if (ds.Id != 0) { *q++ = 8; q = Put(q, ds.Id); }
        if (zig != 0) { *q++ = 24; q = Put(q, zig); }
        // The size varint ends exactly where the body starts, so Put's result is not needed.
        if (size > 0) { *q++ = (byte)(tag << 3 | 2); Put(q, (ulong)size); }
        return (Room - outer, outer + size);
    }

    /// <summary>Writes the zigzag varint of a 32-bit difference; below 2<sup>21</sup> its up to
    /// three bytes go out in one 32-bit store, above it the general varint writer stores it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte* Put32(byte* q, int d) {
        var v = (uint)(d << 1 ^ d >> 31);
        if (v >= 1 << 21) return Put(q, v);
        // For 300 the store gives 0xAC, 0x02, 0x00, 0x00 and advances two bytes. The bytes land in
        // this order only on a little-endian machine.
        var two = v >= 1u << 7 ? 1u : 0u;
        var three = v >= 1u << 14 ? 1u : 0u;
        *(int*)q = (int)v & 0x7F | (int)two << 7 | (int)(v >>> 7 & 0x7F) << 8
                 | (int)three << 15 | (int)(v >>> 14) << 16;
        // The store always writes four bytes, so up to three bytes past the varint are
        // overwritten. Capacity's 16 spare bytes cover this at the end of a page.
        return q + 1 + two + three;
    }

    /// <summary>The body and an entry's header varints, seven bits a group LSB-first.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe byte* Put(byte* q, ulong v) {
        // Every byte but the last carries 0x80 as a continuation bit, so 300 gives 0xAC 0x02.
        for (; v >= 0x80; v >>= 7) *q++ = (byte)(v | 0x80);
        *q++ = (byte)v;
        return q;
    }

    /// <summary>
    /// This is the number of bytes Put writes for v: 1 for 0 to 127, 2 for 300, and at most 10 for
    /// a ulong.
    /// </summary>
    public static int Length(ulong v) {
        var bytes = 1;
        while (v >= 0x80) { v >>= 7; bytes++; }
        return bytes;
    }
}
