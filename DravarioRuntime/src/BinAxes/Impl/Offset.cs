/*
 * Bins an int by subtracting the axis start, giving unit-width bins from min; for example, min 5
 * and x 7 give bin 2.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal sealed class Offset : IBinAxis, IAffineBinAxis
{
    private readonly int _min;
    private readonly int _bins;

    public Offset(int min, int bins)
    {
        _min = min;
        _bins = bins;
    }

    public AffineBinMap Map => AffineBinMap.Shifted(_min, 0, _bins);

    public int FindBin(int x) => Limits.ClampBin(x - _min, _bins);

    public int FindBin(double x) => FindBin((int)Math.Floor(x));
}
