/*
 * Bins an int by shifting it right bitShift places, so each bin spans 2^bitShift values from zero.
 */
using System.Runtime.CompilerServices;

namespace Dravario.Runtime.BinAxes.Impl;

internal class BitShift(int bitShift, int bins) : IBinAxis, IAffineBinAxis
{
    private readonly int _bitShift = bitShift;
    private readonly int _bins = bins;

    // x => [0, 2^x)
    public AffineBinMap Map => AffineBinMap.Shifted(0, _bitShift, _bins);

    #region IBinAxis implementation

    public int FindBin(int x) => Limits.ClampBin(x >> _bitShift, _bins);

    /// <summary>
    /// The cast truncates toward zero: with bitShift 2, 9.7 becomes 9 and maps to bin 2.
    /// </summary>
    public int FindBin(double x) => FindBin((int)x);

    #endregion
}
