/*
 * Bins a descending axis counting down from max, so max-1 maps to bin 0 and 0 to bin max-1.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal sealed class NoOpInv(int max, int bins) : IBinAxis
{
    private readonly int _max = max;
    private readonly int _bins = bins;

    #region IBinAxis implementation

    public int FindBin(int x) => Limits.ClampBin(_max - 1 - x, _bins);

    public int FindBin(double x) => FindBin((int)Math.Floor(x));

    #endregion
}
