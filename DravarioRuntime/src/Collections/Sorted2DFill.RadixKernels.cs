using System.Numerics;
using System.Runtime.CompilerServices;

namespace Dravario.Runtime.Collections;

/// <summary>
/// The kernels of the part sort. A word packs a value in its low <c>sizeof(TKey)</c> bytes and
/// its bin within the part above them.
/// </summary>
internal static partial class Sorted2DFill
{
    /// <summary>Records the chunk's smallest and largest value in <paramref name="range"/>[0] and [1].</summary>
    [MethodImpl(Kernel)]
    private static unsafe void KeyRange<TKey>(TKey* values, int from, int to, int* range)
        where TKey : unmanaged, IBinaryInteger<TKey>
    {
        uint min = (uint)range[0], max = (uint)range[1];
        for (int i = from; i < to; i++)
        {
            uint key = uint.CreateTruncating(values[i]);
            if (key < min) min = key;
            if (key > max) max = key;
        }
        range[0] = (int)min;
        range[1] = (int)max;
    }

    /// <summary>Packs the values that lie inside the axes at their part's next position in
    /// <paramref name="row"/>, which advances.</summary>
    [MethodImpl(Kernel)]
    private static unsafe void Pack<TKey, W>(int* bins, TKey* values, int count, int partShift, int* row, W* words)
        where TKey : unmanaged, IBinaryInteger<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        int keyBits = 8 * sizeof(TKey), inPart = (1 << partShift) - 1;
        for (int i = 0; i < count; i++)
        {
            int bin = bins[i];
            if (bin < 0) continue;
            words[row[bin >> partShift]++] = W.CreateTruncating(bin & inPart) << keyBits | W.CreateTruncating(values[i]);
        }
    }

    /// <summary>Counts the words per bin into <paramref name="offsets"/> (cleared by the caller) and
    /// per digit of each pass into <paramref name="table"/>.</summary>
    [MethodImpl(Kernel)]
    private static unsafe void Count<TKey, W>(W* words, int m, int* offsets, int* table, int passes, int bits, uint keyMin)
        where TKey : unmanaged, IBinaryInteger<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        int keyBits = 8 * sizeof(TKey), radix = 1 << bits, mask = radix - 1;
        for (int i = 0; i < m; i++)
        {
            W word = words[i];
            offsets[int.CreateTruncating(word >> keyBits)]++;
            uint key = uint.CreateTruncating(TKey.CreateTruncating(word)) - keyMin;
            for (int pass = 0; pass < passes; pass++)
                table[pass * radix + ((int)(key >> pass * bits) & mask)]++;
        }
    }

    /// <summary>One stable pass by the digit at <paramref name="shift"/>; false, moving nothing,
    /// when every word has the same digit.</summary>
    [MethodImpl(Kernel)]
    private static unsafe bool Pass<TKey, W>(W* src, W* dst, int m, int* table, int radix, int shift, uint keyMin)
        where TKey : unmanaged, IBinaryInteger<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        int total = 0;
        for (int digit = 0; digit < radix; digit++)
        {
            int count = table[digit];
            if (count == m) return false;
            table[digit] = total;
            total += count;
        }

        int mask = radix - 1;
        for (int i = 0; i < m; i++)
        {
            uint key = uint.CreateTruncating(TKey.CreateTruncating(src[i])) - keyMin;
            dst[table[(int)(key >> shift) & mask]++] = src[i];
        }
        return true;
    }

    /// <summary>Places the values by bin, counting each bin's end offset down to its start; walking
    /// from the last word keeps each bin's values in their sorted order.</summary>
    [MethodImpl(Kernel)]
    private static unsafe void Place<TKey, W>(W* words, int m, int* offsets, TKey* values)
        where TKey : unmanaged, IBinaryInteger<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        int keyBits = 8 * sizeof(TKey);
        for (int i = m - 1; i >= 0; i--)
        {
            W word = words[i];
            values[--offsets[int.CreateTruncating(word >> keyBits)]] = TKey.CreateTruncating(word);
        }
    }
}
