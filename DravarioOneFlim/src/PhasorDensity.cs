namespace Dravario.One.Flim;

/// <summary>A two-dimensional histogram of the phasor cloud over the fixed analysis window.</summary>
/// <param name="Width">The number of grid columns (768).</param>
/// <param name="Height">The number of grid rows (768).</param>
/// <param name="Counts">Per-cell counts of cloud points, row-major; index = y * <paramref name="Width" /> + x, length Width * Height.</param>
public sealed record PhasorDensity(int Width, int Height, float[] Counts)
    {
    }
