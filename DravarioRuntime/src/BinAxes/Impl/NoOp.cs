/*
 * Uses the value itself as its bin index, so bins are one unit wide from zero; out-of-range values
 * give -1 or -2.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal class NoOp(int bins) : IBinAxis, IAffineBinAxis
{
    private readonly int _bins = bins;

    // (x  ) => [x,   x + 2^0)
    public AffineBinMap Map => AffineBinMap.Shifted(0, 0, _bins);

    #region IBinAxis implementation

    public int FindBin(int x) => Limits.ClampBin(x, _bins);

    public int FindBin(double x) => FindBin((int)Math.Floor(x));

    #endregion
}
