using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using Dravario.Runtime.BinAxes;

namespace Dravario.Runtime.Collections;

/// <summary>
/// Fills a 2D-binned histogram of values: the producer for <see cref="Sorted2D{T}"/>. The x
/// and y positions name each value's bin through two affine maps, the bin being the y-index ×
/// x-bins + x-index.
/// <para>
/// A parallel counting sort. Chunks of the input count their values per part in parallel; a
/// prefix sum in part order turns the counts into the positions each chunk then writes its keys
/// to. Each part is then sorted into its bins on its own, and its values placed in bin order.
/// </para>
/// </summary>
internal static partial class Sorted2DFill
{
    /// <summary>Values binned per step; sized for the stack.</summary>
    private const int Block = 1024;

    private const MethodImplOptions Kernel = MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization;

    /// <summary>Sorts <paramref name="values"/> by the bins their <paramref name="x"/> and
    /// <paramref name="y"/> positions fall in and fills <paramref name="offsets"/>, which has one
    /// entry per bin and one past the last.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void Run<TXY, TKey, W>(
        ReadOnlySpan<TXY> x, ReadOnlySpan<TXY> y, ReadOnlySpan<TKey> values,
        AffineBinMap xMap, AffineBinMap yMap,
        Span<int> offsets, Func<int, TKey[]> rentValues, ParallelOptions options)
        where TXY : unmanaged, IBinaryInteger<TXY>
        where TKey : unmanaged, IBinaryInteger<TKey>, IMinMaxValue<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        // The offsets span carries one entry past the last bin, so bins is its length less one; an
        // empty span makes bins -1, which the shifts below do not guard.
        int n = x.Length, bins = offsets.Length - 1;
        // Below 65536 values the whole fill runs on the calling thread, with one chunk; the
        // parallel setup would cost more than it saves.
        if (n < 1 << 16) options = null;

        // Bits of the largest bin index: 1000 bins give BitLength(999) = 10.
        int binBits = BitLength(bins - 1);
        // Parts cover 1 << partShift bins each. The shift is at least min(binBits, 6) and at most
        // the bits W has beyond TKey, so a bin's offset within its part fits above the value in a
        // packed word.
        int partShift = Math.Clamp(binBits - Math.Clamp(BitLength(n >> 15), 8, 11),
                                   Math.Min(binBits, 6), 8 * (sizeof(W) - sizeof(TKey)));
        // One chunk per 32768 values, capped at 96; e.g. 1000 bins with partShift 6 give 16 parts.
        int parts = ((bins - 1) >> partShift) + 1, chunks = options is null ? 1 : Math.Clamp(n >> 15, 1, 96);
        // Row layout per chunk: parts counts, then the chunk's key minimum and maximum, which the
        // counting pass records.
        int stride = parts + 2;     // each chunk's part counts, then its key range

        // Laid out as chunks rows of stride, then parts + 1 part starts; pooled arrays may be
        // longer than asked, so only these cells are used.
        int[] histogram = ArrayPool<int>.Shared.Rent(chunks * stride + parts + 1);
        W[] keys = ArrayPool<W>.Shared.Rent(n);
        try
        {
        // Pointers are turned into nint below so the lambdas can capture them; pinning lasts until
        // the fixed blocks end, which is after every Each call has returned.
        fixed (TXY* px = &x.GetPinnableReference(), py = &y.GetPinnableReference())
        fixed (TKey* pv = &values.GetPinnableReference())
        fixed (int* po = &offsets.GetPinnableReference(), ph = histogram)
        fixed (W* pk = keys)
        {
            nint X = (nint)px, Y = (nint)py, V = (nint)pv, O = (nint)po, H = (nint)ph, K = (nint)pk;

            // Each chunk counts its values per part.
            new Span<int>((int*)H, chunks * stride).Clear();
            // Copies into locals so the lambdas capture plain ints rather than the changing loop
            // state.
            int m = n, chunkStride = stride;
            Each(chunks, options, k =>
            {
                Histogram<TXY>((TXY*)X, (TXY*)Y, Bound(m, k, chunks), Bound(m, k + 1, chunks),
                               xMap, yMap, partShift, (int*)H + k * chunkStride);
                // The key range is recorded here, before the fold below reads it; min starts above max.
                ((int*)H)[k * chunkStride + parts] = -1;
                KeyRange<TKey>((TKey*)V, Bound(m, k, chunks), Bound(m, k + 1, chunks), (int*)H + k * chunkStride + parts);
            });

            // Part starts sit after all chunk rows; starts[p] and starts[p + 1] bound part p.
            int* starts = (int*)H + chunks * chunkStride;

            // The counts are summed in part order into each chunk's first position within each
            // part; the largest part sizes the local sort's scratch, and the chunks' key ranges
            // give the key's bit width.
            int total = 0, largestPart = 0;
            uint keyMin = uint.MaxValue, keyMax = 0;
            // Part-major, chunk-minor order makes every chunk's run inside a part contiguous and
            // ordered by chunk, so the scatter keeps input order within a part.
            for (var p = 0; p < parts; p++)
            {
                starts[p] = total;
                for (var k = 0; k < chunks; k++)
                {
                    // The count is replaced by the chunk's write position; Pack then advances it
                    // as it writes.
                    int* cell = (int*)H + k * chunkStride + p; int count = *cell;
                    *cell = total;
                    total += count;
                }
                // The largest part's size is the scratch each worker rents for the local radix
                // sort.
                largestPart = Math.Max(largestPart, total - starts[p]);   // the local sort's scratch
            }
            starts[parts] = total;
            for (var k = 0; k < chunks; k++)
            {
                // Rows with no values are expected to keep min above max, which leaves them out of
                // both folds.
                keyMin = Math.Min(keyMin, (uint)((int*)H)[k * chunkStride + parts]);
                keyMax = Math.Max(keyMax, (uint)((int*)H)[k * chunkStride + parts + 1]);
            }
            // With no key recorded anywhere, keyMax stays below keyMin and no radix passes run.
            // E.g. keys 100 to 355 give BitLength(255) = 8 bits.
            int keyBits = keyMax < keyMin ? 0 : BitLength((int)(keyMax - keyMin));

            // Each chunk writes its keys at its own positions within each part.
            Each(chunks, options, k =>
                Scatter<TXY, TKey, W>((TXY*)X, (TXY*)Y, (TKey*)V, Bound(m, k, chunks), Bound(m, k + 1, chunks),
                                      xMap, yMap, partShift, (int*)H + k * chunkStride, (W*)K));

            // Each part is sorted into its bins on its own, and its values placed in bin order.
            TKey[] sorted = rentValues(total);
            // Pinned across the parallel part sort so workers can write values through a raw
            // address.
            fixed (TKey* original = sorted)
            {
            nint O2 = (nint)original;

            Each<W>(parts, largestPart, options, (p, scratch) =>
            {
                int* cells = (int*)H + chunks * chunkStride + p;
                // Part p spans keys [first, last) and starts at bin p << partShift; the last part
                // may hold fewer bins.
                int first = cells[0], last = cells[1], bin = p << partShift;
                Sorted2DFill.Local<TKey, W>((W*)K + first, (W*)scratch, last - first, first,
                                            (int*)O + bin, Math.Min(bins - bin, 1 << partShift),
                                            keyMin, keyBits, (TKey*)O2);
            });

            // Local writes only per-bin end offsets, so the closing entry is set here.
            offsets[bins] = total;
            }
        }}
        finally
        {
            // Returned even when a worker throws; Parallel.For rethrows after every worker has
            // stopped.
            ArrayPool<int>.Shared.Return(histogram);
            ArrayPool<W>.Shared.Return(keys);
        }
    }

    /// <summary>Runs <paramref name="body"/> for each index, sequentially when no options are given.</summary>
    private static void Each(int count, ParallelOptions options, Action<int> body)
    {
        // Sequential path: with null options every call runs on the caller's thread in index
        // order.
        if (options is null) { for (var i = 0; i < count; i++) body(i); return; }
        System.Threading.Tasks.Parallel.For(0, count, options, body);
    }

    /// <summary>Like <see cref="Each(int, ParallelOptions, Action{int})"/>, with pooled scratch of
    /// <paramref name="scratch"/> elements rented once per worker and passed by its address.</summary>
    private static unsafe void Each<W>(int count, int scratch, ParallelOptions options, Action<int, nint> body) where W : unmanaged
    {
        if (options is null)
        {
            // One scratch buffer serves every index when running sequentially.
            W[] one = ArrayPool<W>.Shared.Rent(scratch);
            fixed (W* rented = one) { for (int i = 0; i < count; i++) body(i, (nint)rented); }
            ArrayPool<W>.Shared.Return(one);
            return;
        }

        // Scratch is rented once per worker thread and returned when that worker finishes, not
        // once per index.
        System.Threading.Tasks.Parallel.For(0, count, options, () => ArrayPool<W>.Shared.Rent(scratch),
            (i, _, rented) => { fixed (W* r = rented) body(i, (nint)r); return rented; },
            rented => ArrayPool<W>.Shared.Return(rented));
    }

    /// <summary>Where chunk <paramref name="k"/> begins when <paramref name="n"/> splits into
    /// <paramref name="chunks"/>. Computed in a long so the product cannot overflow.</summary>
    private static int Bound(int n, int k, int chunks) => (int)((long)n * k / chunks);

    /// <summary>Bits needed for <paramref name="value"/>; zero for zero.</summary>
    private static int BitLength(int value) => 32 - BitOperations.LeadingZeroCount((uint)value);

    /// <summary>Widens eight 16-bit positions to two vectors of four integers.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Widen<TXY>(TXY* p, out Vector128<int> low, out Vector128<int> high) where TXY : unmanaged
    {
        // The type test is a JIT-time constant for each TXY, so only one branch remains; short
        // widens with sign, others are read as ushort.
        if (typeof(TXY) == typeof(short))
        {
            Vector128<short> signed = Vector128.Load((short*)p);
            low = Vector128.WidenLower(signed);
            high = Vector128.WidenUpper(signed);
            return;
        }
        Vector128<ushort> unsigned = Vector128.Load((ushort*)p);
        low = Vector128.WidenLower(unsigned).AsInt32();
        high = Vector128.WidenUpper(unsigned).AsInt32();
    }

    /// <summary>The bins of four offset positions, or -1 where a position lies outside either axis.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> FindBins(Vector128<int> x, Vector128<int> y, Vector128<int> xSpan, Vector128<int> ySpan,
                                           Vector128<int> xMultiplier, Vector128<int> yMultiplier, int xShift, int yShift,
                                           Vector128<int> stride)
    {
        // x | y is negative when either is, so one compare rejects negatives on both axes.
        Vector128<int> inside = Vector128.GreaterThan(xSpan, x) & Vector128.GreaterThan(ySpan, y)
                              & Vector128.GreaterThanOrEqual(x | y, Vector128<int>.Zero);
        // A logical shift keeps the product unsigned; FitsInt32 is expected to keep it within 32
        // bits.
        Vector128<int> xBin = Vector128.ShiftRightLogical(x * xMultiplier, xShift);
        Vector128<int> yBin = Vector128.ShiftRightLogical(y * yMultiplier, yShift);
        return Vector128.ConditionalSelect(inside, yBin * stride + xBin, Vector128<int>.AllBitsSet);
    }

    /// <summary>Bins 16-bit positions eight at a time; returns how many were binned.</summary>
    [MethodImpl(Kernel)]
    private static unsafe int FindBins16<TXY>(TXY* x, TXY* y, int count, AffineBinMap xMap, AffineBinMap yMap, int* bins)
        where TXY : unmanaged
    {
        Vector128<int> xOffset = Vector128.Create(xMap.Offset);
        Vector128<int> yOffset = Vector128.Create(yMap.Offset);
        Vector128<int> xSpan = Vector128.Create((int)xMap.Span);
        Vector128<int> ySpan = Vector128.Create((int)yMap.Span);
        Vector128<int> xMultiplier = Vector128.Create((int)xMap.Multiplier);
        Vector128<int> yMultiplier = Vector128.Create((int)yMap.Multiplier);
        Vector128<int> stride = Vector128.Create(xMap.Bins);
        int xShift = xMap.Shift, yShift = yMap.Shift;
        int i = 0;
        // Stops while eight elements remain; the scalar loop in the caller finishes the tail from
        // the returned index.
        for (; i <= count - 8; i += 8)
        {
            Widen<TXY>(x + i, out Vector128<int> xLow, out Vector128<int> xHigh);
            Widen<TXY>(y + i, out Vector128<int> yLow, out Vector128<int> yHigh);
            Vector128.Store(FindBins(xLow + xOffset, yLow + yOffset, xSpan, ySpan, xMultiplier, yMultiplier, xShift, yShift, stride), bins + i);
            Vector128.Store(FindBins(xHigh + xOffset, yHigh + yOffset, xSpan, ySpan, xMultiplier, yMultiplier, xShift, yShift, stride), bins + i + 4);
        }
        return i;
    }

    /// <summary>Writes each position's bin to <paramref name="bins"/>, or -1 where it lies outside either axis.</summary>
    [MethodImpl(Kernel)]
    private static unsafe void FindBins<TXY>(TXY* x, TXY* y, int count, AffineBinMap xMap, AffineBinMap yMap, int* bins)
        where TXY : unmanaged, IBinaryInteger<TXY>
    {
        int i = 0;
        // The vector path is taken only for 2-byte positions whose maps keep the products within
        // 32 bits.
        if (Vector128.IsHardwareAccelerated && sizeof(TXY) == 2 && xMap.FitsInt32 && yMap.FitsInt32)
            i = FindBins16<TXY>(x, y, count, xMap, yMap, bins);
        int xOffset = xMap.Offset, yOffset = yMap.Offset, xShift = xMap.Shift, yShift = yMap.Shift;
        uint xSpan = xMap.Span, ySpan = yMap.Span;
        ulong xMultiplier = xMap.Multiplier, yMultiplier = yMap.Multiplier;
        int stride = xMap.Bins;
        for (; i < count; i++)
        {
            // Through uint, a position below the axis wraps to a large value, so a single compare
            // with the span rejects both sides.
            uint u = (uint)(int.CreateTruncating(x[i]) + xOffset);
            uint v = (uint)(int.CreateTruncating(y[i]) + yOffset);
            bins[i] = u < xSpan && v < ySpan
                ? (int)(v * yMultiplier >> yShift) * stride + (int)(u * xMultiplier >> xShift)
                : -1;
        }
    }

    /// <summary>
    /// Bins the positions from <paramref name="from"/> to <paramref name="to"/> a block at a time
    /// and counts them per part into <paramref name="row"/>.
    /// </summary>
    [MethodImpl(Kernel)]
    private static unsafe void Histogram<TXY>(TXY* x, TXY* y, int from, int to, AffineBinMap xMap, AffineBinMap yMap, int partShift, int* row)
        where TXY : unmanaged, IBinaryInteger<TXY>
    {
        // Bins are held per block on the stack, which bounds stack use whatever the chunk size.
        var bins = stackalloc int[Block];
        for (int base_ = from; base_ < to; base_ += Block)
        {
            int count = Math.Min(Block, to - base_);
            FindBins<TXY>(x + base_, y + base_, count, xMap, yMap, bins);
            Tally(bins, count, partShift, row);
        }
    }

    /// <summary>Counts the bins that lie inside the axes by their part.</summary>
    [MethodImpl(Kernel)]
    private static unsafe void Tally(int* bins, int count, int partShift, int* row)
    {
        for (int i = 0; i < count; i++)
        {
            int bin = bins[i];
            // Positions outside the axes carry -1 and are not counted.
            if (bin >= 0) row[bin >> partShift]++;
        }
    }

    /// <summary>
    /// Bins the positions from <paramref name="from"/> to <paramref name="to"/> a block at a time
    /// and writes their keys to <paramref name="words"/> at the chunk's positions in <paramref name="row"/>.
    /// </summary>
    [MethodImpl(Kernel)]
    private static unsafe void Scatter<TXY, TKey, W>(TXY* x, TXY* y, TKey* values, int from, int to,
                                                     AffineBinMap xMap, AffineBinMap yMap, int partShift, int* row, W* words)
        where TXY : unmanaged, IBinaryInteger<TXY>
        where TKey : unmanaged, IBinaryInteger<TKey>, IMinMaxValue<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        var bins = stackalloc int[Block];
        for (int base_ = from; base_ < to; base_ += Block)
        {
            int count = Math.Min(Block, to - base_);
            FindBins<TXY>(x + base_, y + base_, count, xMap, yMap, bins);
            Pack<TKey, W>(bins, values + base_, count, partShift, row, words);
        }
    }

    /// <summary>Sorts one part's keys into its bins, turns its bin counts into end offsets from
    /// <paramref name="first"/> on, and places its values.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    [SkipLocalsInit]
    private static unsafe void Local<TKey, W>(W* words, W* spare, int m, int first, int* offsets, int bins,
                                              uint keyMin, int keyBits, TKey* values)
        where TKey : unmanaged, IBinaryInteger<TKey>, IMinMaxValue<TKey>
        where W : unmanaged, IBinaryInteger<W>
    {
        // Digit width follows the part size: log2(m), held between 8 and 12 bits.
        int width = Math.Clamp(BitOperations.Log2((uint)(m | 1)), 8, 12);
        int passes = (keyBits + width - 1) / width;
        // E.g. 20 key bits at width 12 need 2 passes of 10 bits each rather than 12 and 8.
        int digitBits = passes == 0 ? 0 : (keyBits + passes - 1) / passes;   // the key bits spread evenly over the passes
        int radix = 1 << digitBits;

        // One spare int past the tables stays uncleared.
        var table = stackalloc int[passes * radix + 1];
        new Span<int>(table, passes * radix).Clear();
        Count<TKey, W>(words, m, offsets, table, passes, digitBits, keyMin);
        // Must come after Count has filled per-bin counts and before Place, which uses the end
        // offsets.
        EndOffsets(offsets, bins, first);
        for (int pass = 0; pass < passes; pass++)
            if (Pass<TKey, W>(words, spare, m, table + pass * radix, radix, pass * digitBits, keyMin))
            { W* swap = words; words = spare; spare = swap; }
        Place<TKey, W>(words, m, offsets, values);
    }

    /// <summary>Turns the bin counts into running end offsets, starting at <paramref name="first"/>.</summary>
    [MethodImpl(Kernel)]
    private static unsafe void EndOffsets(int* offsets, int bins, int first)
    {
        for (int bin = 0, total = first; bin < bins; bin++) { total += offsets[bin]; offsets[bin] = total; }
    }
}
