using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Google.Protobuf;

namespace Dravario.One.Flim.Remote;

/// <summary>Visible text written over exported or channel images.</summary>
internal static class Watermark
{
    /// <summary>Names of the images that get the mark.</summary>
    public static IReadOnlySet<string> Images { get; } = new HashSet<string>
    {
        "intensity", "lifetime", "shown", "picture",
        "map_tau", "map_a", "map_a_err", "map_f",
        "phasor_g", "phasor_s",
        "phasor_tau_phi", "phasor_tau_m", "phasor_f", "phasor_labels",
    };

    /// <summary>The words that are written.</summary>
    private const string Text = "Dravario.One.Demo";

    /// <summary>A glyph takes six cells across.</summary>
    private const int CellX = 6;

    /// <summary>One watermark belongs to every forty-thousand pixels.</summary>
    private const int Area = 40000;

    /// <summary>How many marks go on one page.</summary>
    public static int Count(int width, int height) => Math.Clamp(width * height / Area, 3, 12);

    /// <summary>The largest glyph scale for a page width.</summary>
    public static int Largest(int width) => Math.Max(1, width / 160);

    /// <summary>Where each mark for a seed goes.</summary>
    public static Mark[] Marks(int width, int height, ulong seed)
    {
        // Folds the 64-bit seed into an int, so the same page bytes always give the same marks and
        // a repeated export looks the same.
        var draw = new Random(unchecked((int)(seed ^ (seed >> 32))));
        // A 512 by 512 page gives 262144 / 40000 = 6 marks; a small page still gets 3, and a very
        // large one stops at 12.
        var marks = new Mark[Count(width, height)];
        for (var k = 0; k < marks.Length; k++)
        {
            // The upper bound is exclusive, so a 512 wide page (Largest 3) draws scales 1 to 3.
            var Scale = draw.Next(1, Largest(width) + 1);
            // 17 characters at 6 cells each make 102 cells, so at scale 3 the mark is 306 pixels
            // wide.
            var LengthX = Text.Length * CellX * Scale;
            var LengthY = 7 * Scale;
            // A mark wider than the page starts at or left of the left edge, so some part of it
            // still shows; Mask clips what falls outside.
            var X = LengthX <= width
                ? draw.Next(0, width - LengthX + 1)
                : -draw.Next(0, LengthX - width + 1);
            // Max(1, ...) keeps the range non-empty when the mark is taller than the page, which
            // puts Y at 0.
            var Y = draw.Next(0, Math.Max(1, height - LengthY + 1));
            marks[k] = new Mark(X, Y, Scale);
        }
        return marks;
    }

    /// <summary>The pixels that the marks cover.</summary>
    public static bool[] Mask(int width, int height, ulong seed)
    {
        var written = new bool[width * height];
        foreach (var (X, Y, Scale) in Marks(width, height, seed))
            for (var at = 0; at < Text.Length; at++)
            {
                var glyph = Glyphs[Text[at]];
                for (var row = 0; row < 7; row++)
                    for (var col = 0; col < 5; col++)
                        if (glyph[row][col] == '#')
                        {
                            // A glyph draws 5 of its 6 cells, which leaves a one-cell gap between
                            // letters.
                            var oX = X + (at * CellX + col) * Scale;
                            var oY = Y + row * Scale;
                            // Clips each scaled cell to the page, so negative or overhanging marks
                            // are safe to draw.
                            for (var y = Math.Max(0, oY); y < Math.Min(height, oY + Scale); y++)
                                for (var x = Math.Max(0, oX); x < Math.Min(width, oX + Scale); x++)
                                    written[y * width + x] = true;
                        }
            }
        return written;
    }

    /// <summary>A number for a page from its entire bytes.</summary>
    public static ulong Seed(ReadOnlySpan<byte> page)
    {
        // FNV-1a 64-bit offset basis and prime; an empty page hashes to the offset basis.
        var hash = 14695981039346656037UL;
        foreach (var b in page)
            hash = unchecked((hash ^ b) * 1099511628211UL);
        return hash;
    }

    /// <summary>Writes the mark over every page of a shared array.</summary>
    public static WireArray Burn(WireArray array)
    {
        var shape = array.Shape;
        // Only a uint8 height by width by 4 array is read as colour pixels; any other shape takes
        // its last two axes as height and width.
        var channels = array.Dtype == "uint8" && shape.Length == 3 && shape[2] == 4;
        var width = (int)shape[channels ? ^2 : ^1];
        var height = (int)shape[channels ? ^3 : ^2];
        var data = (byte[])array.Data.Clone();
        // A colour array is one page; otherwise this is the byte size of one page.
        var image = channels ? data.Length : height * width * Size(array.Dtype);
        // Bytes after the last whole page are left unmarked.
        var pages = data.Length / image;
        for (var page = 0; page < pages; page++)
        {
            // A sample index, not a byte index; the Page calls use it on spans already cast to
            // samples.
            var at = page * height * width;
            // Seeds come from the unedited input, so the marks on a page depend only on that
            // page's own bytes.
            var written = Mask(width, height, Seed(array.Data.AsSpan(page * image, image)));
            switch (array.Dtype)
            {
                case "float32":
                    // NaN and infinite values never count as the brightest, and a page with no
                    // finite value above 0 is marked with 0.
                    Page(MemoryMarshal.Cast<byte, float>(data.AsSpan()), at, written, v => float.IsFinite(v), 0f);
                    break;
                case "uint32":
                    // The floor of 1 keeps the mark above zero on an all-zero page.
                    Page(MemoryMarshal.Cast<byte, uint>(data.AsSpan()), at, written, _ => true, 1u);
                    break;
                case "int32":
                    Page(MemoryMarshal.Cast<byte, int>(data.AsSpan()), at, written, _ => true, 1);
                    break;
                case "uint8" when channels:
                    // All four bytes are set, so alpha is set to 255 as well.
                    for (var i = 0; i < written.Length; i++)
                        if (written[i])
                            data.AsSpan(4 * i, 4).Fill(0xFF);
                    break;
                case "uint8":
                    for (var i = 0; i < written.Length; i++)
                        if (written[i])
                            data[at + i] = 0xFF;
                    break;
                default:
                    throw new NotSupportedException($"No mark on {array.Dtype}");
            }
        }
        // The input array keeps its bytes because the mark is written to a clone.
        return array with { Data = data };
    }

    /// <summary>Writes masked pixels with the brightest counted pixel on its page.</summary>
    /// <param name="values">The page being changed.</param>
    /// <param name="mask">The masked pixels on that page.</param>
    /// <param name="counts">Whether a value can be the highest photon count.</param>
    /// <param name="floor">What to use when the page has no counted value.</param>
    private static void Page<T>(Span<T> values, int at, bool[] mask, Func<T, bool> counts, T floor)
        where T : struct, IComparable<T>
    {
        // The brightest value is taken over the whole page, including pixels that the mark then
        // covers.
        var surface = values.Slice(at, mask.Length);
        var hottest = floor;
        foreach (var value in surface)
            if (counts(value) && value.CompareTo(hottest) > 0)
                hottest = value;
        for (var i = 0; i < mask.Length; i++)
            if (mask[i])
                surface[i] = hottest;
    }

    /// <summary>How many bytes one sample uses.</summary>
    private static int Size(string dtype) => dtype is "float32" or "uint32" or "int32" ? 4 : 1;

    /// <summary>The letters used by the mark.</summary>
    private static readonly Dictionary<char, string[]> Glyphs = new()
    {
        ['P'] = ["####.", "#...#", "#...#", "####.", "#....", "#....", "#...."],
        ['h'] = ["#....", "#....", "#.##.", "##..#", "#...#", "#...#", "#...#"],
        ['o'] = [".....", ".....", ".###.", "#...#", "#...#", "#...#", ".###."],
        ['t'] = [".#...", ".#...", "###..", ".#...", ".#...", ".#..#", "..##."],
        ['n'] = [".....", ".....", "#.##.", "##..#", "#...#", "#...#", "#...#"],
        ['s'] = [".....", ".....", ".####", "#....", ".###.", "....#", "####."],
        ['c'] = [".....", ".....", ".###.", "#....", "#....", "#...#", ".###."],
        ['r'] = [".....", ".....", "#.##.", "##..#", "#....", "#....", "#...."],
        ['e'] = [".....", ".....", ".###.", "#...#", "#####", "#....", ".###."],
        ['.'] = [".....", ".....", ".....", ".....", ".....", ".##..", ".##.."],
        ['O'] = [".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###."],
        ['D'] = ["###..", "#..#.", "#...#", "#...#", "#...#", "#..#.", "###.."],
        ['m'] = [".....", ".....", "##.#.", "#.#.#", "#.#.#", "#...#", "#...#"],
        ['a'] = [".....", ".....", ".###.", "....#", ".####", "#...#", ".####"],
        ['v'] = [".....", ".....", "#...#", "#...#", "#...#", ".#.#.", "..#.."],
        ['i'] = ["..#..", ".....", ".##..", "..#..", "..#..", "..#..", ".###."],
    };

    /// <summary>Where one mark belongs.</summary>
    public readonly record struct Mark(int X, int Y, int Scale);
}
