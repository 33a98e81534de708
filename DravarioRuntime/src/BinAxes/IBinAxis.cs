namespace Dravario.Runtime.BinAxes;

/// <summary>
/// Maps values to bin indices.
/// </summary>
public interface IBinAxis
{
    /// <summary>
    /// Finds the bin of the value.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <returns>Bin index, -1 on underflow or -2 on overflow.</returns>
    int FindBin(int value);

    /// <summary>
    /// Finds the bin of the value.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <returns>Bin index, -1 on underflow or -2 on overflow.</returns>
    int FindBin(double value);
}
