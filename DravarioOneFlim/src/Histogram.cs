namespace Dravario.One.Flim;

/// <summary>
/// A 1-D histogram of values over a range, with the range picked automatically
/// kept beside it in <see cref="AutoFrom"/>/<see cref="AutoTo"/>.
/// </summary>
public sealed record Histogram(
    double From,
    double To,
    long[] Counts,
    double AutoFrom,
    double AutoTo);

/// <summary>
/// A decoded file's 2-D pictures (Image, Lifetime) and the per-pixel colours,
/// with the windows they were drawn in.
/// </summary>
public sealed record FlimPicture(
    PhotonImage Image,
    LifetimeImage Lifetime,
    Dravario.Runtime.Colors.ArgbColor[] Pixels,
    PhotonWindow Window,
    TimeWindow? LifetimeWindow)
{
    /// <summary>The group's fit map; null when unfitted.</summary>
    public FitMap? Map { get; init; }

    /// <summary>The phasor map; null before fitting.</summary>
    public PhasorMap? Phasors { get; init; }

    /// <summary>The group's cached amplitude tiles.</summary>
    public System.Collections.Generic.IReadOnlyList<AmplitudeTile> Tiles { get; init; }
        = [];

    /// <summary>The number of components of the decomposition the picture was made with.</summary>
    public int Components { get; init; }
}

/// <summary>
/// One component's amplitude tile: its colour pixels, a histogram of its values and the photon
/// window it was drawn in. Window may be null; the shown code does not say what that case means.
/// Component indexes the decomposition behind FlimPicture.Components.
/// </summary>
public sealed record AmplitudeTile(
    int Component,
    Dravario.Runtime.Colors.ArgbColor[] Pixels,
    Histogram Histogram,
    PhotonWindow? Window);
