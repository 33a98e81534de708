using System.Numerics;

namespace Dravario.Runtime.Histogram;

/// <summary>
/// 1-dimensional histogram.
/// </summary>
public interface IHistogram1D<T> where T : INumber<T>
{
    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="value">Value.</param>
    void Fill(int value);

    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="weight">Value weight.</param>
    void Fill(int value, T weight);

    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="value">Value.</param>
    void Fill(double value);

    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="weight">Value weight.</param>
    void Fill(double value, T weight);
}
