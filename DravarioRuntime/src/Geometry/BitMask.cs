using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Dravario.Runtime.Geometry;

/// <summary>
/// An immutable bit grid over the pixels of the canvas, stored bit-packed: each row is a whole
/// number of 64-bit words, least significant bit first, and the grid is trimmed to the bounding
/// box of its set pixels.
/// </summary>
public sealed class BitMask : IEquatable<BitMask>
{
    /// <summary>
    /// The mask with no set pixels, shared rather than allocated per caller.
    /// </summary>
    public static BitMask Empty { get; } = new(0, 0, 0, 0, []);

    /// <summary>
    /// Row-major, _stride words per row; bits past Width in a row's last word stay clear, which
    /// Equals and GetHashCode rely on.
    /// </summary>
    private readonly ulong[] _words;
    private readonly int _stride;

    private BitMask(int x, int y, int width, int height, ulong[] words)
    {
        (X, Y, Width, Height, _words) = (x, y, width, height, words);
        // Words per row rounded up, so a width of 65 takes 2 words and a width of 0 takes none.
        _stride = (width + 63) >> 6;
    }

    /// <summary>
    /// Left edge of the bounding box of the set pixels, in canvas coordinates.
    /// </summary>
    public int X { get; }

    /// <summary>
    /// Top edge of the bounding box of the set pixels, in canvas coordinates.
    /// </summary>
    public int Y { get; }

    /// <summary>
    /// Width of the bounding box; 0 for the empty mask, whose <see cref="X"/> and
    /// <see cref="Y"/> are 0 as well.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Height of the bounding box; 0 for the empty mask.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Whether no pixel is set.
    /// </summary>
    public bool IsEmpty => Width == 0;

    /// <summary>
    /// The number of set pixels.
    /// </summary>
    public int Count
    {
        get
        {
            var count = 0;
            foreach (var word in _words)
            {
                count += BitOperations.PopCount(word);
            }
            return count;
        }
    }

    /// <summary>
    /// Whether the pixel at the given canvas coordinates is set; false outside the mask.
    /// </summary>
    public bool this[int x, int y]
    {
        get
        {
            var (u, v) = (x - X, y - Y);
            // The unsigned casts fold the negative and too-large checks into one comparison each.
            return (uint)u < (uint)Width && (uint)v < (uint)Height
                && (_words[v * _stride + (u >> 6)] >> (u & 63) & 1) != 0;
        }
    }

    /// <summary>
    /// The horizontal runs of set pixels, ascending by row then by column; each identifies an
    /// inclusive pixel range in canvas coordinates.
    /// </summary>
    public void Rows(Action<int, int, int> run)
    {
        for (var row = 0; row < Height; row++)
        {
            var words = _words.AsSpan(row * _stride, _stride);
            // After each run ends, the search for the next set bit resumes at the first clear bit;
            // Next stops at the word boundary, which can lie past Width, hence the bound.
            for (var u = Next(words, 0, set: true); u < Width; u = Next(words, Next(words, u, set: false), set: true))
            {
                // The run ends one before the first clear bit; padding bits are clear, so a run
                // never reaches past Width.
                run(Y + row, X + u, X + Next(words, u, set: false) - 1);
            }
        }
    }

    /// <summary>
    /// A mask covering the given runs, each an inclusive pixel range; empty runs are ignored.
    /// </summary>
    public static BitMask FromRows(System.Collections.Generic.IEnumerable<(int Row, int From, int To)> runs)
    {
        var items = runs.Where(r => r.From <= r.To).ToList();
        if (items.Count == 0)
        {
            return Empty;
        }

        // The canvas spans exactly the extremes of the runs, so no run is clipped.
        var canvas = new Canvas(items.Min(r => r.From), items.Min(r => r.Row),
            items.Max(r => r.To), items.Max(r => r.Row));
        foreach (var (row, from, to) in items)
        {
            canvas.Set(row, from, to, set: true);
        }
        return canvas.Tight();
    }

    /// <summary>
    /// A mask with a capsule of the given radius added, about the segment from
    /// <paramref name="a"/> to <paramref name="b"/>; an empty segment is a circle.
    /// </summary>
    public BitMask Painted(Point2 a, Point2 b, double radius)
    {
        var added = Capsule(a, b, radius);
        if (added.Count == 0)
        {
            // Returning the same instance is fine because masks are immutable.
            return this;
        }

        var x0 = added.Min(r => r.From);
        var x1 = added.Max(r => r.To);
        var y0 = added[0].Row;                    // Capsule.Rows runs ascend by row,
        var y1 = added[^1].Row;                   // so the ends are the extremes.
        // The canvas must cover both the existing box and the new runs; an empty mask has box (0,
        // 0) with no size, which must not widen it.
        var canvas = IsEmpty
            ? new Canvas(x0, y0, x1, y1)
            : new Canvas(Math.Min(X, x0), Math.Min(Y, y0), Math.Max(X + Width - 1, x1), Math.Max(Y + Height - 1, y1));

        Rows((y, from, to) => canvas.Set(y, from, to, set: true));
        foreach (var (y, from, to) in added)
        {
            canvas.Set(y, from, to, set: true);
        }
        return canvas.Tight();
    }

    /// <summary>
    /// A mask with a capsule of the given radius removed, about the segment from
    /// <paramref name="a"/> to <paramref name="b"/>; an empty segment is a circle.
    /// </summary>
    public BitMask Erased(Point2 a, Point2 b, double radius)
    {
        if (IsEmpty)
        {
            return this;
        }

        // Erasing never grows the box, so the current box suffices and capsule runs outside it are
        // clipped by Set.
        var canvas = new Canvas(X, Y, X + Width - 1, Y + Height - 1);
        Rows((y, from, to) => canvas.Set(y, from, to, set: true));
        foreach (var (y, from, to) in Capsule(a, b, radius))
        {
            canvas.Set(y, from, to, set: false);
        }
        return canvas.Tight();
    }

    /// <summary>
    /// A copy translated by (<paramref name="dx"/>, <paramref name="dy"/>); the rows are shared
    /// rather than copied.
    /// </summary>
    public BitMask Moved(int dx, int dy) =>
        IsEmpty ? this : new(X + dx, Y + dy, Width, Height, _words);

    /// <summary>
    /// A mirror image in the main diagonal, rows and columns swapped; transposing twice
    /// puts every pixel back where it was.
    /// </summary>
    public BitMask Transposed()
    {
        if (IsEmpty)
        {
            return this;
        }

        // Swapping X and Y in the box: a pixel at (x, y) lands at (y, x).
        var canvas = new Canvas(Y, X, Y + Height - 1, X + Width - 1);
        Rows((row, from, to) =>
        {
            for (var u = from; u <= to; u++)
            {
                // Each pixel becomes its own one-pixel run in the column row, so the cost grows
                // with the number of set pixels.
                canvas.Set(u, row, row, set: true);
            }
        });
        return canvas.Tight();
    }

    /// <summary>
    /// A mirror image left to right within the range from 0 to <paramref name="side"/>.
    /// </summary>
    public BitMask MirroredAcross(int side)
    {
        if (IsEmpty)
        {
            return this;
        }

        // A pixel at x maps to side - 1 - x, so the box [X, X+Width-1] maps to start at side - X -
        // Width; with side 10, X 2 and Width 3 it becomes 5..7.
        var x0 = side - X - Width;
        var canvas = new Canvas(x0, Y, x0 + Width - 1, Y + Height - 1);
        Rows((y, from, to) => canvas.Set(y, side - 1 - to, side - 1 - from, set: true));
        return canvas.Tight();
    }

    /// <summary>
    /// A mirror image top to bottom within the range from 0 to <paramref name="side"/>.
    /// </summary>
    public BitMask MirroredDown(int side)
    {
        if (IsEmpty)
        {
            return this;
        }

        var y0 = side - Y - Height;
        var canvas = new Canvas(X, y0, X + Width - 1, y0 + Height - 1);
        Rows((y, from, to) => canvas.Set(side - 1 - y, from, to, set: true));
        return canvas.Tight();
    }

    /// <summary>
    /// This mask carried through the given map: an output pixel is set when its centre maps
    /// back into a set pixel.
    /// </summary>
    /// <remarks>
    /// A map that is not invertible gives the empty mask.
    /// </remarks>
    public BitMask Resampled(Affine2 map)
    {
        // An empty result is returned for a singular map, so Inverse never throws here.
        if (IsEmpty || !map.IsInvertible)
        {
            return Empty;
        }

        var inverse = map.Inverse();
        Point2[] corners = [
            map.Apply(new(X, Y)), map.Apply(new(X + Width, Y)),
            map.Apply(new(X, Y + Height)), map.Apply(new(X + Width, Y + Height)),
        ];
        // Output pixels whose sample centre can land inside the mask; the centre mapping is
        // affine, so the extremes are corners, and the output cells containing them bound
        // every pixel taken from the mask.
        var (x0, x1) = (
            (int)Math.Ceiling(corners.Min(p => p.X) - 0.5), (int)Math.Floor(corners.Max(p => p.X) - 0.5));
        var (y0, y1) = (
            (int)Math.Ceiling(corners.Min(p => p.Y) - 0.5), (int)Math.Floor(corners.Max(p => p.Y) - 0.5));
        // A box narrower than one pixel centre leaves no output pixels.
        if (x0 > x1 || y0 > y1)
        {
            return Empty;
        }

        var canvas = new Canvas(x0, y0, x1, y1);
        for (var v = y0; v <= y1; v++)
        {
            for (var u = x0; u <= x1; u++)
            {
                var source = inverse.Apply(new(u + 0.5, v + 0.5));
                // The indexer returns false outside the mask, so source points outside the box
                // need no separate check.
                if (this[(int)Math.Floor(source.X), (int)Math.Floor(source.Y)])
                {
                    canvas.Set(v, u, u, set: true);
                }
            }
        }
        return canvas.Tight();
    }

    /// <inheritdoc/>
    public bool Equals(BitMask? other) =>
        other is not null && X == other.X && Y == other.Y && Width == other.Width && Height == other.Height
        && _words.AsSpan().SequenceEqual(other._words);

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as BitMask);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add((X, Y, Width, Height));
        // Hashing the packed words is consistent with Equals only while padding bits stay clear.
        hash.AddBytes(MemoryMarshal.AsBytes(_words.AsSpan()));
        return hash.ToHashCode();
    }

    /// <inheritdoc/>
    public override string ToString() => $"BitMask {Width}x{Height} at ({X}, {Y}), {Count} set";

    private static System.Collections.Generic.List<(int Row, int From, int To)> Capsule(
        Point2 a, Point2 b, double radius)
    {
        var runs = new System.Collections.Generic.List<(int, int, int)>();
        // The type is qualified by namespace because the private method shares its name.
        Geometry.Capsule.Rows(a, b, radius, (y, from, to) => runs.Add((y, from, to)));
        return runs;
    }

    /// <summary>
    /// The first index at or after <paramref name="u"/> whose bit is <paramref name="set"/>, or
    /// the row length if there is none.
    /// </summary>
    private static int Next(ReadOnlySpan<ulong> row, int u, bool set)
    {
        var word = u >> 6;
        if (word >= row.Length)
        {
            // Past the row, the result is the row's bit length, which callers compare against
            // Width.
            return row.Length << 6;
        }

        // Searching for clear bits inverts the word; the mask drops bits below u within the first
        // word.
        var bits = (set ? row[word] : ~row[word]) & (ulong.MaxValue << (u & 63));
        while (bits == 0)
        {
            if (++word == row.Length)
            {
                // With no match, the result is the row's full bit length, at least Width.
                return word << 6;
            }
            bits = set ? row[word] : ~row[word];
        }
        return (word << 6) + BitOperations.TrailingZeroCount(bits);
    }

    /// <summary>
    /// A fixed-extent bit grid accumulating edits before trimming, over the pixel range
    /// x0..x1, y0..y1 inclusive.
    /// </summary>
    private sealed class Canvas
    {
        private readonly int _x0;
        private readonly int _y0;
        private readonly int _width;
        private readonly int _height;
        private readonly int _stride;
        private readonly ulong[] _words;

        public Canvas(int x0, int y0, int x1, int y1)
        {
            _x0 = x0;
            _y0 = y0;
            _width = x1 - x0 + 1;
            _height = y1 - y0 + 1;
            _stride = (_width + 63) >> 6;
            // The grid starts all clear.
            _words = new ulong[_stride * _height];
        }

        public void Set(int y, int from, int to, bool set)
        {
            var row = y - _y0;
            // Rows outside the canvas are dropped, and columns are clipped below, so callers may
            // pass runs larger than the canvas.
            if ((uint)row >= (uint)_height)
            {
                return;
            }
            from = Math.Max(0, from - _x0);
            to = Math.Min(_width - 1, to - _x0);
            if (from > to)
            {
                return;
            }

            var words = _words.AsSpan(row * _stride, _stride);
            for (var word = from >> 6; word <= to >> 6; word++)
            {
                var lo = Math.Max(from - (word << 6), 0);
                var hi = Math.Min(to - (word << 6), 63);
                // Bits lo through hi inclusive; for lo 3 and hi 5 this is 0b111000.
                var span = (ulong.MaxValue << lo) & (ulong.MaxValue >> (63 - hi));
                words[word] = set ? words[word] | span : words[word] & ~span;
            }
        }

        public BitMask Tight()
        {
            // Bottom below zero marks that no set row has been seen yet; top is taken from the
            // first such row.
            var (left, right, top, bottom) = (int.MaxValue, -1, -1, -1);
            for (var row = 0; row < _height; row++)
            {
                var words = _words.AsSpan(row * _stride, _stride);
                var first = Next(words, 0, set: true);
                // The canvas keeps its padding clear, so a first set bit at or past the width
                // means the row is empty.
                if (first >= _width)
                {
                    continue;
                }
                var last = _stride * 64 - 1;
                for (var word = _stride - 1; word >= 0; word--)
                {
                    if (words[word] != 0)
                    {
                        // The highest set bit is found by scanning words from the right; it cannot
                        // lie in padding.
                        last = (word << 6) + 63 - BitOperations.LeadingZeroCount(words[word]);
                        break;
                    }
                }
                (left, right, top, bottom) = (Math.Min(left, first), Math.Max(right, last),
                    bottom < 0 ? row : top, row);
            }

            if (bottom < 0)
            {
                return Empty;
            }

            var width = right - left + 1;
            var stride = (width + 63) >> 6;
            var packed = new ulong[stride * (bottom - top + 1)];
            // Columns shift left by the trimmed left margin; each output word joins the high part
            // of one source word with the low part of the next.
            var (srcWord, shift) = (left >> 6, left & 63);
            for (var row = top; row <= bottom; row++)
            {
                var src = _words.AsSpan(row * _stride, _stride);
                var dst = packed.AsSpan((row - top) * stride, stride);
                for (int word = 0, s = srcWord; word < stride; word++, s++)
                {
                    var high = s < _stride ? src[s] >> shift : 0;
                    // A shift of 0 is excluded because shifting a ulong by 64 is masked to a shift
                    // of 0 and would copy the word rather than clear it.
                    var low = shift != 0 && s + 1 < _stride ? src[s + 1] << (64 - shift) : 0;
                    dst[word] = high | low;
                }
            }

            // Bits copied past the new width are clear because they lie beyond right, the last set
            // column.
            return new(_x0 + left, _y0 + top, width, bottom - top + 1, packed);
        }
    }
}
