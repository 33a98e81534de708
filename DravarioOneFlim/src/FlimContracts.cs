namespace Dravario.One.Flim;

public enum Estimator { Median, Mean }

public enum FlimMode { Intensity, Lifetime, Fitted, Phasor, Cursors }

public enum RegionShape { Rectangle, Ellipse, Polygon }

public enum ModelKind { Tail, GaussIrf, MeasuredIrf }

/// <summary>An enhancement model: takes a width × height raster and returns the enhanced one.</summary>
public interface IEnhancer
{
    string Model { get; }

    /// <summary>
    /// The span is expected to hold width × height values, which is the raster the summary
    /// describes; the result is a new array rather than an edit of the span passed in.
    /// </summary>
    float[] Enhance(ReadOnlySpan<float> values, int width, int height, CancellationToken cancellationToken);
}

/// <summary>Writes FLIM output into a folder.</summary>
public interface IFlimExport
{
    Task<IReadOnlyList<string>> Export(string folder, CancellationToken ct = default);

    void Frames(string folder, int threads, Action<int, int> done, CancellationToken ct);
}

/// <summary>A result that carries the frame it was computed for and its row.</summary>
public interface IFrameKeyed
{
    /// <summary>
    /// The frame a result was computed for travels with the result, so a row can be matched back to
    /// its frame.
    /// </summary>
    FrameKey Frame { get; }

    ResultRow Row { get; }
}
