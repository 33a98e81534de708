using Dravario.Runtime.BinAxes.Impl;

namespace Dravario.Runtime.BinAxes;

/// <summary>
/// A factory approach to provide various optimized implementations.
/// </summary>
public readonly struct BinAxis : IBinAxis
{
    private readonly IBinAxis _impl;
    private readonly double _min;
    private readonly double _max;
    private readonly int _binCount;

    /// <summary>
    /// Creates a new instance of <see cref="BinAxis"/> with the specified
    /// minimum and maximum values and a number of bins.
    /// </summary>
    /// <param name="min">Minimum value.</param>
    /// <param name="max">Maximum value.</param>
    /// <param name="bins">Number of bins.</param>
    public BinAxis(double min, double max, int bins)
    {
        // The factory chooses the mapping, while Min, Max and BinCount keep the arguments as
        // given, so they report the requested axis even when the chosen mapping works on integers.
        _impl = BinAxisFactory.Create(min, max, bins);
        _min = min;
        _max = max;
        _binCount = bins;
    }

    /// <summary>
    /// Gets the minimum value.
    /// </summary>
    public double Min => _min;

    /// <summary>
    /// Gets the maximum value.
    /// </summary>
    public double Max => _max;

    /// <summary>
    /// Gets the number of bins.
    /// </summary>
    public int BinCount => _binCount;

    /// <summary>
    /// Null when the chosen mapping has no affine form, such as the inverted and generic mappings.
    /// </summary>
    internal AffineBinMap? Affine => (_impl as IAffineBinAxis)?.Map;

    /// <inheritdoc/>
    public int FindBin(int value) => _impl.FindBin(value);

    /// <inheritdoc/>
    public int FindBin(double value) => _impl.FindBin(value);
}
