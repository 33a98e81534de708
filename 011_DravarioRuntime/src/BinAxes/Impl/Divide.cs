namespace Dravario.Runtime.BinAxes.Impl;

internal sealed class Divide : IBinAxis, IAffineBinAxis
{
    private readonly int _width;

    public Divide(int min, int width, int bins)
    {
        _width = min;
        Map = AffineBinMap.Divided(_width, width, bins);
    }

    public AffineBinMap Map { get; }

    public int FindBin(int x)
    {
        // The map returns -1 on both sides of the range. Comparing x with the stored lower bound
        // tells overflow (-2) from underflow (-1).
        var bin = Map.FindBin(x);
        if (bin < 0)
        {
            if (x >= _width)
            {
                return -2;
            }

            return -1;
        }

        return bin;
    }

    public int FindBin(double x) => FindBin((int)Math.Floor(x));
}
