using System.Numerics;

namespace Dravario.Runtime.Collections;

public sealed partial class Sorted2DPhasors
{
    /// <summary>
    /// Adds each value's row of <paramref name="table"/> to <paramref name="acc"/>: a value
    /// <c>first + c</c> is channel c; values outside the channels are not counted.
    /// </summary>
    /// <returns>The values counted.</returns>
    private static int Accumulate<T>(ReadOnlySpan<T> values, int first, int channels, double[] table, Span<double> acc)
        where T : IBinaryInteger<T>
    {
        int k = acc.Length, counted = 0;
        foreach (T value in values)
        {
            int channel = int.CreateSaturating(value) - first;
            if ((uint)channel >= (uint)channels) continue;
            ReadOnlySpan<double> row = table.AsSpan(channel * k, k);
            for (int j = 0; j < k; ++j) acc[j] += row[j];
            counted++;
        }
        return counted;
    }
}
