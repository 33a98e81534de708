/*
 * Bins a descending axis by counting down from min, so min maps to bin 0 and min-1 to bin 1.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal sealed class OffsetInv(int min, int bins) : IBinAxis
{
    private readonly int _min = min;
    private readonly int _bins = bins;

    #region IBinAxis implementation

    public int FindBin(int x) => Limits.ClampBin(_min - x, _bins);

    public int FindBin(double x) => FindBin((int)Math.Floor(x));

    #endregion
}
