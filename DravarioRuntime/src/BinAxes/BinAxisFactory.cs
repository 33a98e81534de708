using System.Numerics;
using System.Runtime.CompilerServices;
using Dravario.Runtime.BinAxes.Impl;

namespace Dravario.Runtime.BinAxes;

/// <summary>
/// Static factory class for creating <see cref="IBinAxis"/> instances.
/// </summary>
public static class BinAxisFactory
{
    /// <summary>
    /// Returns an instance of <see cref="IBinAxis"/> with the specified data type.
    /// </summary>
    /// <param name="min">Minimum value.</param>
    /// <param name="max">Maximum value.</param>
    /// <param name="bins">Number of bins.</param>
    /// <returns>Instance of <see cref="IBinAxis"/> with the best performance.</returns>
    public static IBinAxis Create(int min, int max, int bins)
    {
        // No bins
        if (min == max)
        {
            // A zero-width axis gets zero bins, so every value maps to -1 (negative) or -2.
            return new NoOp(0);
        }

        // Increasing
        if (min < max)
        {
            // Everything between [0, bins]
            if (min == 0 && max == bins)
            {
                // Identity mapping: a value is its own bin index, so 5 lands in bin 5.
                return new NoOp(bins);
            }

            // [x, x + bins]
            if (max - min == bins)
            {
                // Unit-width bins starting at min, so [10, 20) with 10 bins puts 13 in bin 3.
                return new Offset(min, bins);
            }

            // Checked before division: it only qualifies when the span equals the bin count times
            // a power of two.
            var (shift, bitShift) = IsBitShiftable(min, max, bins);
            if (shift)
            {
                // [0, 2^x]
                if (min == 0)
                {
                    return new BitShift(bitShift, bins);
                }

                // [x, x + 2^y]
                return new BitShiftOffset(bitShift, min, bins);
            }

            var intervalSize = max - min;
            // Needs a whole-number bin width, and the 2^30 bound limits the span passed to
            // AffineBinMap.Divided.
            if (bins > 0 && intervalSize % bins == 0 && intervalSize <= 1 << 30)
            {
                return new Divide(min, intervalSize / bins, bins);
            }
        }
        else
        { // Decreasing
            // [bins, 0]
            if (max == 0 && min == bins)
            {
                // Descending identity: the bin is min - 1 - x, so [4, 0] puts 3 in bin 0 and 0 in
                // bin 3.
                return new NoOpInv(min, bins);
            }

            // [x, x - bins]
            if (min - max == bins)
            {
                // Descending unit bins: the bin is min - x, so x equal to min gives bin 0.
                return new OffsetInv(min, bins);
            }
        }

        // Fallback for any range no specialised mapping covers, including descending ranges with
        // wider bins.
        return new Generic(min, max, bins);
    }

    /// <summary>
    /// Returns an instance of <see cref="IBinAxis"/> with the specified data type.
    /// </summary>
    /// <param name="min">Minimum value.</param>
    /// <param name="max">Maximum value.</param>
    /// <param name="bins">Number of bins.</param>
    /// <returns>Instance of <see cref="IBinAxis"/> with the best performance.</returns>
    public static IBinAxis Create(double min, double max, int bins)
    {
        // Call ints if everything is an integer
        if (IsInt(min) && IsInt(max) && min >= int.MinValue && min <= int.MaxValue && max >= int.MinValue && max <= int.MaxValue)
        {
            // Integral doubles take the integer path, so they can get a specialised mapping.
            return Create(Convert.ToInt32(min), Convert.ToInt32(max), bins);
        }

        return new Generic(min, max, bins);
    }

    internal static bool IsInt(double value) => Math.Abs(Math.Round(value) - value) <= 1e-51;

    /// <summary>
    /// Returns (true, S) when the span equals bins shifted left by S. For example, span 64 with 8
    /// bins gives (true, 3).
    /// </summary>
    internal static (bool, int) IsBitShiftable(int min, int max, int bins)
    {
        // Get span
        var descending = max < min;
        if (descending)
        {
            (min, max) = (max, min);
        }

        var span = max - min;

        var count = 1;

        // Here is the math of the process:
        // K = (B shl S)
        // T = L shr S
        //
        // To have bijective mapping:
        // L and T must be equal => S = 0,
        // T = (B shl S) shr S = B (identity)
        // In all other cases K < B (or L < K < U).
        if (bins < span)
        {
            while (count < 32)
            {
                // An odd span cannot be halved exactly, so no shift exists.
                if ((span & 1) == 1)
                {
                    break;
                }

                // Divide by 2
                span >>= 1;

                if (span == bins)
                {
                    return (true, count);
                }

                if (span == 0)
                {
                    break;
                }

                count++;
            }
        }

        return (false, 0);
    }
}
