using System.Numerics;
using System.Runtime.CompilerServices;

namespace Dravario.Runtime.BinAxes;

/// <summary>
/// A packed affine bin mapping: (Value + Offset) * Multiplier >> Shift.
/// </summary>
/// <param name="Offset">Value to add before multiplying.</param>
/// <param name="Multiplier">Multiplicand of the affine maping operation (1 for shift).</param>
/// <param name="Shift">Shift amount.</param>
/// <param name="Span">Maximal width of the range.</param>
/// <param name="Bins">Number of bins.</param>
internal readonly record struct AffineBinMap(
    int Offset,
    uint Multiplier,
    int Shift,
    uint Span,
    int Bins)
{
    public static AffineBinMap Shifted(int min, int shift, int bins) =>
        new(-min, 1, shift, (uint)bins << shift, bins);

    public static AffineBinMap Divided(int min, int width, int bins)
    {
        var span = (uint)bins * (uint)width;
        // The shift is chosen so that 2^shift exceeds span * width, keeping the rounded-up
        // reciprocal exact for every adjusted value below span.
        var clz = BitOperations.LeadingZeroCount((ulong)span * (uint)width);
        var shift = 64 - clz;

        // Example: width 3 with 4 bins gives span 12, shift 6 and multiplier 22, so x = 7 gives
        // 154 >> 6 = 2.
        return new(-min, (uint)((ulong)(1L << shift) / (uint)width) + 1, shift, span, bins);
    }

    public bool FitsInt32 => Shift < 32 && Span <= Int32.MaxValue && (ulong)Span * Multiplier <= UInt32.MaxValue;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int FindBin(int x)
    {
        // The unsigned cast turns values below the range into large numbers, so one comparison
        // rejects both sides, and both return -1.
        var adjusted = (uint)(x + Offset);
        if (adjusted >= Span)
        {
            return -1;
        }

        return (int)((ulong)adjusted * Multiplier >> Shift);
    }
}
