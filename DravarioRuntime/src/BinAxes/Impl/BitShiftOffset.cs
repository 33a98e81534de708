/*
 * Bins an int by subtracting the offset, then shifting right, so bins are 2^bitShift wide starting
 * at offset.
 */
namespace Dravario.Runtime.BinAxes.Impl;

internal class BitShiftOffset(int bitShift, int offset, int bins) : IBinAxis, IAffineBinAxis
{
    private readonly int _bitShift = bitShift;
    private readonly int _offset = offset;
    private readonly int _bins = bins;

    // (x  ) => [0, 2^x)
    public AffineBinMap Map => AffineBinMap.Shifted(_offset, _bitShift, _bins);

    /// <summary>
    /// Example: offset 10, bitShift 2, x 17 gives 7 &gt;&gt; 2 = 1; x below offset stays negative
    /// after the shift and yields -1.
    /// </summary>
    public int FindBin(int x) => Limits.ClampBin((x - _offset) >> _bitShift, _bins);

    public int FindBin(double x) => FindBin((int)Math.Floor(x));
}
