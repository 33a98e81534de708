namespace Dravario.One.Flim;

/// <summary>
/// Photon events as parallel arrays: the spatial coordinates and the time offset
/// within the sync cycle.
/// </summary>
public sealed record Photons(
    Recording Of, long From, ushort[] X, ushort[] Y, ushort[] Dt,
    double ChannelPicoseconds)
{
    /// <summary>
    /// X, Y and Dt are expected to be the same length, with one entry per event.
    /// </summary>
    public int Count => X.Length;
}

/// <summary>
/// A photon image: events counted per pixel over (a window of) the scan.
/// Row-major, y outer.
/// </summary>
public sealed record PhotonImage(int Width, int Height, int[] Photons, long Total);

/// <summary>The output of an image model at the input's size. Row-major, y outer.</summary>
public sealed record EnhancedImage(int Width, int Height, float[] Values);

/// <summary>Per-pixel lifetimes and their widths.</summary>
public sealed record LifetimeImage(int Width, int Height, float[] Lifetime)
{
    /// <summary>
    /// When Sigma is set, it is expected to match the layout of Lifetime.
    /// </summary>
    public float[]? Sigma { get; init; }
}
