using System.Numerics;

namespace Dravario.Runtime.Histogram;

/// <summary>
/// 2-dimensional histogram.
/// </summary>
public interface IHistogram2D<T> where T : INumber<T>
{
    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="x">Value x-coordinate.</param>
    /// <param name="y">Value y-coordinate.</param>
    void Fill(int x, int y);

    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="x">Value x-coordinate.</param>
    /// <param name="y">Value y-coordinate.</param>
    /// <param name="weight">Value weight.</param>
    void Fill(int x, int y, T weight);

    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="x">Value x-coordinate.</param>
    /// <param name="y">Value y-coordinate.</param>
    void Fill(double x, double y);

    /// <summary>
    /// Fill the value to the histogram.
    /// </summary>
    /// <param name="x">Value x-coordinate.</param>
    /// <param name="y">Value y-coordinate.</param>
    /// <param name="weight">Value weight.</param>
    void Fill(double x, double y, T weight);
}
