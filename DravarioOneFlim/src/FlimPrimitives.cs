namespace Dravario.One.Flim;

/// <summary>
/// A point on the detector grid, in detector positions.
/// </summary>
/// <param name="X">The point's position index across the image.</param>
/// <param name="Y">The point's position index down the image.</param>
public readonly record struct DetectorPoint(double X, double Y);

/// <summary>
/// The detector-pixel grid of a recording: the scan's position count and the pixel size in
/// positions, with the pixel-to-position and position-to-scene arithmetic in one place.
/// </summary>
/// <param name="Positions">The recording's position count per side.</param>
/// <param name="PixelSize">Positions per detector pixel.</param>
public readonly record struct PixelGrid(int Positions, int PixelSize)
{
    /// <summary>
    /// PixelSize clamped into [1, Positions].
    /// </summary>
    public int Size => Math.Clamp(PixelSize, 1, Positions);

    /// <summary>
    /// Whole pixels per side.
    /// </summary>
    public int Side => Positions / Size;

    /// <summary>
    /// The first covered position: half the leftover, so the pixels are centred.
    /// </summary>
    public int First => (Positions - Side * Size) / 2;

    /// <summary>
    /// The covered positions per side, the scene's full extent.
    /// </summary>
    public int Span => Side * Size;

    /// <summary>
    /// The scene coordinates - each in [0, 1], the canvas' mapping - of a detector point,
    /// mirrored per the way of viewing.
    /// </summary>
    public (double X, double Y) ToScene(DetectorPoint p, Orientation way)
    {
        // Example: Positions 10 and PixelSize 3 give Size 3, Side 3, Span 9, First 0, so position
        // 4.5 maps to 0.5.
        var (u, v) = ((p.X - First) / Span, (p.Y - First) / Span);
        // The transpose is applied before mirroring, so the mirror flags act on scene axes and not
        // on detector axes.
        var (x, y) = way.Transposed ? (v, u) : (u, v);
        return (way.MirroredAcross ? 1 - x : x, way.MirroredDown ? 1 - y : y);
    }

    /// <summary>
    /// The detector point of scene coordinates - the inverse of <see cref="ToScene"/>.
    /// </summary>
    public DetectorPoint FromScene(double x, double y, Orientation way)
    {
        (x, y) = (way.MirroredAcross ? 1 - x : x, way.MirroredDown ? 1 - y : y);
        // This undoes the mirror first and then the transpose, the reverse of ToScene's order, so
        // the two calls round-trip.
        var (u, v) = way.Transposed ? (y, x) : (x, y);
        return new DetectorPoint(First + u * Span, First + v * Span);
    }
}
