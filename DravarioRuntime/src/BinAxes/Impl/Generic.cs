/*
 * Bins any double range by scaling the distance from the start, then flooring and clamping.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal class Generic : IBinAxis
{
    private readonly double _invBinWidth;
    private readonly double _min;
    private readonly int _bins;

    public Generic(double from, double to, int bins)
    {
        _min = from;
        _bins = bins;
        // The reciprocal makes each lookup a multiply: from 0, to 10, bins 4 gives 0.4, so 7 lands
        // in bin 2.
        _invBinWidth = _bins / (to - _min);
    }

    public int FindBin(int x) => FindBin((double)x);

    public int FindBin(double x)
    {
        var bin = Math.Floor((x - _min) * _invBinWidth);
        return Limits.ClampBin((int)bin, _bins);
    }
}
