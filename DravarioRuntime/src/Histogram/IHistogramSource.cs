namespace Dravario.Runtime.Histogram;

/// <summary>
/// Abstract interface for various histogram implementations to provide
/// uniform data interface for consuming the filled histogram data.
/// </summary>
public interface IHistogramSource
{
    /// <summary>
    /// Gets the number of histograms.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Gets the number of histogram channels.
    /// </summary>
    int Channels { get; }

    /// <summary>
    /// Copies the filled data to the specified destination.
    /// </summary>
    /// <param name="histogram">Histogram index.</param>
    /// <param name="channel">Histogram channel index (layer, y-coordinate).</param>
    /// <param name="destination">Destination span.</param>
    void CopyTo(int histogram, int channel, Span<int> destination);
}
