/*
 * Bins ints into equal integer-width bins through a precomputed multiply-and-shift map, then sorts
 * misses into underflow or overflow.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal sealed class Divide : IBinAxis, IAffineBinAxis
{
    private readonly int _min;

    public Divide(int min, int width, int bins)
    {
        _min = min;
        Map = AffineBinMap.Divided(_min, width, bins);
    }

    public AffineBinMap Map { get; }

    public int FindBin(int x)
    {
        // The map returns -1 for any miss, so comparing x with _min splits it into -1 below the
        // axis and -2 past its end.
        var bin = Map.FindBin(x);
        if (bin < 0)
        {
            if (x >= _min)
            {
                return -2;
            }

            return -1;
        }

        return bin;
    }

    public int FindBin(double x) => FindBin((int)Math.Floor(x));
}
