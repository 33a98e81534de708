/*
 * Holds the reading side of the page format: a dataset's shape and element type, a parser for a
 * page entry's protobuf-style message, and decoders that turn a page's fields back into values.
 * Decode.Page parses an entry with DataView, checks that the page belongs to the dataset, then
 * chooses by element type: integers are rebuilt from a seed plus zigzag varint deltas, while raw
 * 8-bit data, floats and doubles are copied byte for byte. Every decoder writes into the caller's
 * buffer, bounded by a value capacity, and returns how many values it wrote.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dravario.D7;

/// <summary>One dataset of a file; the first dimension grows at no fixed point.</summary>
internal sealed class Dataset
{
    public readonly string Name;
    public readonly uint Id;
    public readonly SevenType Type;
    public readonly long[] Dims;
    public readonly int ElemBytes;
    public readonly long ItemElems;
    public Dataset(string name, uint id, SevenType type, long[] dims)
    {
        Name = name;
        Id = id;
        Type = type;
        Dims = dims;
        // Types not listed fall to 8 bytes, which leaves Int64, UInt64 and Double.
        ElemBytes = type switch
        {
            SevenType.Int8 or SevenType.UInt8 => 1,
            SevenType.Int16 or SevenType.UInt16 => 2,
            SevenType.Int32 or SevenType.UInt32 or SevenType.Single => 4,
            _ => 8,
        };
        // ItemElems is the product of every dimension after the first, e.g. dims [0, 4, 3] give
        // 12.
        ItemElems = 1;
        for (var i = 1; i < dims.Length; i++)
        {
            // Once a zero dimension makes the product 0, later sizes are no longer bounded, since
            // the product stays 0.
            if (dims[i] < 0 || (ItemElems != 0 && dims[i] > int.MaxValue))
                throw new InvalidDataException("items of '" + name + "' have a bad dimension");
            ItemElems *= dims[i];
            if (ItemElems > int.MaxValue)
                throw new InvalidDataException("items of '" + name + "' too large");
        }
    }

    public int PerPage;
    /// <summary>
    /// Values over all pages; Items divides it by ItemElems, e.g. 36 values of 12-value items give
    /// 3, and zero-size items give 0.
    /// </summary>
    public long Elems;
    public long[] Pages = [];

    /// <summary>Items over all pages so far.</summary>
    public long Items => ItemElems == 0 ? 0 : Elems / ItemElems;

    /// <summary>The element type of the dataset's values.</summary>
    public Type ClrType => Type switch
    {
        SevenType.Int8 => typeof(sbyte),
        SevenType.Int16 => typeof(short),
        SevenType.Int32 => typeof(int),
        SevenType.Int64 => typeof(long),
        SevenType.UInt8 => typeof(byte),
        SevenType.UInt16 => typeof(ushort),
        SevenType.UInt32 => typeof(uint),
        SevenType.UInt64 => typeof(ulong),
        SevenType.Single => typeof(float),
        _ => typeof(double),
    };

    /// <summary>The info, with items as the first dimension.</summary>
    public D7DatasetInfo Info() => new()
    {
        Name = Name,
        Type = ClrType,
        Dims = [Items, .. Dims[1..]],
    };
}

/// <summary>A page entry's fields, packed fields as ranges into the entry itself.</summary>
internal unsafe struct DataView
{
    public uint Id;
    public long Seed;
    /// <summary>
    /// Each pair bounds one field's bytes inside the entry; both stay null when the field is
    /// absent.
    /// </summary>
    public byte* Ints, IntsEnd;
    public byte* Longs, LongsEnd;
    public byte* Floats, FloatsEnd;
    public byte* Doubles, DoublesEnd;
    public byte* Raw, RawEnd;

    /// <summary>Reads a page entry's data message.</summary>
    public static DataView Parse(byte* p, int len)
    {
        var end = p + len;
        // 0x12 is field 2 with wire type 2, the length-delimited data message; bytes after that
        // message are not inspected.
        if (len < 2 || *p != 0x12)
            throw new InvalidDataException("a page entry holds no data");
        p++;
        var messageEnd = Seven.Len(ref p, end);
        return Message(p, messageEnd);
    }

    /// <summary>
    /// Reads fields until messageEnd; a repeated field 1 or 3 overwrites the earlier value.
    /// </summary>
    public static DataView Message(byte* p, byte* messageEnd)
    {
        var d = default(DataView);
        while (p < messageEnd)
        {
            var tag = Seven.Varint(ref p, messageEnd);
            // This format's field map; 1 id, 3 seed, 4..7 packed, 8 raw.
            switch (tag)
            {
                case 1 << 3:
                    d.Id = (uint)Seven.Varint(ref p, messageEnd); break;
                case 3 << 3:
                    // The seed is zigzag-encoded, e.g. varint 3 gives -2.
                    d.Seed = Seven.ZigZag(Seven.Varint(ref p, messageEnd)); break;
                case (4 << 3) | 2: Packed(ref p, messageEnd, ref d.Ints, ref d.IntsEnd); break;
                case (5 << 3) | 2: Packed(ref p, messageEnd, ref d.Longs, ref d.LongsEnd); break;
                case (6 << 3) | 2: Packed(ref p, messageEnd, ref d.Floats, ref d.FloatsEnd); break;
                case (7 << 3) | 2: Packed(ref p, messageEnd, ref d.Doubles, ref d.DoublesEnd); break;
                case (8 << 3) | 2:
                    // Raw keeps its range like a packed field, but is taken inline.
                    d.RawEnd = Seven.Len(ref p, messageEnd);
                    d.Raw = p;
                    p = d.RawEnd;
                    break;
                default:
                    // A known field number under another wire type is an error; unknown fields,
                    // field 2 included, are skipped.
                    var field = tag >> 3;
                    if (field is 1 or (>= 3 and <= 8))
                        throw new InvalidDataException(
                            $"data field {field} in wire type {tag & 7}");
                    Seven.Skip(ref p, messageEnd, tag);
                    break;
            }
        }
        return d;
    }

    /// <summary>Takes a length-delimited field's range; a field given twice is an error.</summary>
    static void Packed(ref byte* p, byte* end, ref byte* start, ref byte* stop)
    {
        // A second copy of the same packed field is rejected rather than merged.
        if (start is not null)
            throw new InvalidDataException("a packed data field given twice");
        stop = Seven.Len(ref p, end);
        start = p;
        p = stop;
    }
}

/// <summary>Decoding of page field bytes; little-endian hosts.</summary>
internal static unsafe class Decode
{
    /// <summary>Decodes a page's field to the dataset's width; the length is the values written.</summary>
    public static int Page(Dataset ds, byte* entry, int len, byte* dst, int capacity)
    {
        var view = DataView.Parse(entry, len);
        // Rejects an entry listed under the wrong dataset.
        if (view.Id != ds.Id)
            throw new InvalidDataException($"a page of dataset {view.Id} listed for {ds.Name}");
        // Signed and unsigned types share a decoder because the deltas add up in wrapping unsigned
        // arithmetic. 8-bit data is copied from the raw field when it has bytes, else
        // delta-decoded from the ints field.
        return ds.Type switch
        {
            SevenType.Int16 or SevenType.UInt16 =>
                U16(view.Ints, view.IntsEnd, view.Seed, (ushort*)dst, capacity),
            SevenType.Int32 or SevenType.UInt32 =>
                U32(view.Ints, view.IntsEnd, view.Seed, (uint*)dst, capacity),
            SevenType.Int64 or SevenType.UInt64 =>
                U64(view.Longs, view.LongsEnd, view.Seed, (ulong*)dst, capacity),
            SevenType.Int8 or SevenType.UInt8 => view.RawEnd > view.Raw
                ? Copy(view.Raw, view.RawEnd, 1, dst, capacity)
                : U8(view.Ints, view.IntsEnd, view.Seed, dst, capacity),
            SevenType.Single => Copy(view.Floats, view.FloatsEnd, 4, dst, capacity),
            _ => Copy(view.Doubles, view.DoublesEnd, 8, dst, capacity),
        };
    }

    /// <summary>
    /// Copies whole values unchanged, so the host must be little-endian; an absent field has null
    /// bounds and gives 0 values.
    /// </summary>
    static int Copy(byte* p, byte* end, int size, byte* dst, int capacity)
    {
        var bytes = end - p;
        if (bytes % size != 0)
            throw new InvalidDataException($"{bytes} bytes of {size}-byte values");
        // The count is checked before any byte is copied.
        if (bytes / size > capacity) TooMany();
        new ReadOnlySpan<byte>(p, (int)bytes).CopyTo(new Span<byte>(dst, (int)bytes));
        return (int)(bytes / size);
    }

    /// <summary>Decodes a 16-bit page field; the length is the values used.</summary>
    public static int U16(byte* p, byte* end, long seed, ushort* dst, int capacity)
    {
        // The seed is stored before any capacity check, so callers pass room for at least one
        // value; a page without the ints field holds only the seed.
        var w = dst;
        var cap = dst + capacity;
        var acc = (uint)seed;
        *w++ = (ushort)acc;
        if (p is null) return 1;
        // With more than 10 bytes left any varint fits, so the inline path reads without end
        // checks; the last bytes go through Seven.Varint.
        var fast = end - 10;
        // Away from the end, varints decode inline without bounds checks.
        while (p < fast)
        {
            if (w == cap) TooMany();
            uint u = *p++;
            if (u >= 0x80)
            {
                u &= 0x7F;
                uint b = *p++;
                u |= (b & 0x7F) << 7;
                if (b >= 0x80)
                {
                    b = *p++;
                    u |= (b & 0x7F) << 14;
                    if (b >= 0x80)
                    {
                        b = *p++;
                        u |= (b & 0x7F) << 21;
                        if (b >= 0x80)
                        {
                            b = *p++;
                            u |= (b & 0x7F) << 28;
                            // Bytes past the fifth carry only bits beyond 32, which the 16-bit
                            // result drops, so High just skips them.
                            if (b >= 0x80) p = High(p);
                        }
                    }
                }
            }
            // Zigzag delta added to the running value, e.g. seed 10 then varints 4 and 3 give 10,
            // 12, 10.
            acc += u >> 1 ^ (0u - (u & 1));
            *w++ = (ushort)acc;
        }
        while (p < end)
        {
            if (w == cap) TooMany();
            var z = (uint)Seven.Varint(ref p, end);
            acc += z >> 1 ^ (0u - (z & 1));
            *w++ = (ushort)acc;
        }
        return (int)(w - dst);
    }

    /// <summary>Decodes a 32-bit page field; the length is the values used.</summary>
    public static int U32(byte* p, byte* end, long seed, uint* dst, int capacity)
    {
        var w = dst;
        var cap = dst + capacity;
        // Same seed-plus-delta scheme as U16, but every varint goes through Seven.Varint; the sum
        // wraps, so signed values come out as their bit patterns.
        var acc = (uint)seed;
        *w++ = acc;
        if (p is null) return 1;
        while (p < end)
        {
            if (w == cap) TooMany();
            var z = (uint)Seven.Varint(ref p, end);
            acc += z >> 1 ^ (0u - (z & 1));
            *w++ = acc;
        }
        return (int)(w - dst);
    }

    /// <summary>Decodes an int8 page field; the length is the values used.</summary>
    public static int U8(byte* p, byte* end, long seed, byte* dst, int capacity)
    {
        var w = dst;
        var cap = dst + capacity;
        // Only the low 8 bits of the running sum are stored.
        var acc = (uint)seed;
        *w++ = (byte)acc;
        if (p is null) return 1;
        while (p < end)
        {
            if (w == cap) TooMany();
            var z = (uint)Seven.Varint(ref p, end);
            acc += z >> 1 ^ (0u - (z & 1));
            *w++ = (byte)acc;
        }
        return (int)(w - dst);
    }

    /// <summary>Decodes a 64-bit page field; the length is the values used.</summary>
    public static int U64(byte* p, byte* end, long seed, ulong* dst, int capacity)
    {
        var w = dst;
        var cap = dst + capacity;
        var acc = (ulong)seed;
        *w++ = acc;
        if (p is null) return 1;
        // The same 10-byte window as U16 lets the inline path skip end checks.
        var fast = end - 10;
        while (p < fast)
        {
            if (w == cap) TooMany();
            ulong u = *p++;
            if (u >= 0x80)
            {
                u &= 0x7F;
                // Each continuation byte adds 7 bits; a varint may take 10 bytes in all (last
                // shift 63), and an 11th is an error.
                for (var shift = 7; ; shift += 7)
                {
                    if (shift > 7 * 9) TooLong();
                    ulong b = *p++;
                    u |= (b & 0x7F) << shift;
                    if (b < 0x80) break;
                }
            }
            acc += u >> 1 ^ (0ul - (u & 1));
            *w++ = acc;
        }
        while (p < end)
        {
            if (w == cap) TooMany();
            var z = Seven.Varint(ref p, end);
            acc += z >> 1 ^ (0ul - (z & 1));
            *w++ = acc;
        }
        return (int)(w - dst);
    }

    /// <summary>Skips a varint's bytes beyond 32 bits, sparing the common path.</summary>
    static byte* High(byte* p)
    {
        // Reads at most five more bytes, so a varint must end by its tenth byte or is rejected.
        for (var i = 0; i < 5; i++)
            if (*p++ < 0x80) return p;
        TooLong();
        return p;
    }

    /// <summary>
    /// DoesNotReturn lets callers' flow analysis treat these throw helpers as dead ends.
    /// </summary>
    [DoesNotReturn]
    static void TooMany() => throw new InvalidDataException(
        "a page holds more values than a page can");

    [DoesNotReturn]
    static void TooLong() => throw new InvalidDataException("a varint longer than ten bytes");
}
