/*
 * Passes in-range bins through, turning negative indices into -1 and indices of length or more
 * into -2.
 */
namespace Dravario.Runtime.BinAxes;

internal static class Limits
{
    internal static int ClampBin(int bin, int length)
    {
        if (bin >= 0 && bin < length)
        {
            return bin;
        }

        if (bin < 0)
        {
            return -1;
        }

        return -2;
    }
}
