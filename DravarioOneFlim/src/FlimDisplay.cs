namespace Dravario.One.Flim;

/// <summary>
/// How the analysis is drawn: the mode, the enhancement, the amplitude tiles and their photon
/// windows, the photon, contrast and lifetime windows, the tone and the orientation.
/// </summary>
public sealed record FlimDisplay
{
    /// <summary>The components the amplitude tiles can show, one bit each.</summary>
    private const int Components = 6;

    public FlimMode Mode { get; init; }
    public bool EnhanceBrightness { get; init; }
    public bool EnhanceLifetime { get; init; }

    /// <summary>The components shown as amplitude tiles, bit k for component k.</summary>
    public int Amplitudes { get; init; }

    /// <summary>The photon window of each component's tile, by component; none past the list.</summary>
    public ValueList<PhotonWindow?> AmplitudeWindows { get; init; } = [];

    /// <summary>The photon window set by hand; it and <see cref="Contrast"/> exclude each other.</summary>
    public PhotonWindow? Photons { get; init; }

    /// <summary>The share of the brightest photons the window reaches to.</summary>
    public double? Contrast { get; init; }

    /// <summary>The lifetime window set by hand, in nanoseconds.</summary>
    public TimeWindow? Lifetime { get; init; }

    public double Gamma { get; init; } = 1;
    public bool Log { get; init; }
    public Orientation Orientation { get; init; } = Orientation.Default;

    /// <summary>The photon window of component <paramref name="component"/>'s tile, or none.</summary>
    public PhotonWindow? AmplitudeWindow(int component) =>
        component >= 0 && component < AmplitudeWindows.Count ? AmplitudeWindows[component] : null;

    /// <summary>A time window must start at 0 or later and end after it starts, finitely.</summary>
    internal static string? Fault(TimeWindow? window) =>
        window is not { } w || w.From >= 0 && w.To > w.From && double.IsFinite(w.To)
            ? null
            : $"a window from {w.From} ns to {w.To} ns";

    /// <summary>A photon window must start at 0 or later and end after it starts, finitely.</summary>
    internal static string? Fault(PhotonWindow? window) =>
        window is not { } w || w.From >= 0 && w.To > w.From && double.IsFinite(w.To)
            ? null
            : $"a window from {w.From} to {w.To} photons";

    /// <summary>A gamma must be finite and above zero.</summary>
    internal static string? Fault(double gamma) =>
        gamma > 0 && double.IsFinite(gamma) ? null : $"a gamma of {gamma}";

    /// <summary>The mask may name components 0 to 5 only.</summary>
    internal static string? AmplitudesFault(int mask) =>
        mask >= 0 && mask < 1 << Components ? null : $"amplitudes {mask}, a mask of {Components} components";

    /// <summary>A contrast is a share above 0 and up to 1.</summary>
    internal static string? ContrastFault(double share) =>
        share > 0 && share <= 1 ? null : $"a contrast of {share}";
}

/// <summary>
/// How the image is turned for viewing: transposed first, then mirrored across (x) and down (y).
/// </summary>
public readonly record struct Orientation(bool Transposed, bool MirroredAcross, bool MirroredDown)
{
    /// <summary>The image as recorded.</summary>
    public static Orientation Default => default;

    /// <summary>This orientation turned clockwise by <paramref name="quarters"/> quarter turns;
    /// negative quarters turn anticlockwise.</summary>
    public Orientation Rotated(int quarters)
    {
        var way = this;
        // A clockwise quarter maps (x, y) to (-y, x): the transpose flips, and the mirrors swap
        // with the new across one inverted.
        for (int k = (quarters % 4 + 4) % 4; k > 0; k--)
            way = new(!way.Transposed, !way.MirroredDown, way.MirroredAcross);
        return way;
    }

    /// <summary>This orientation mirrored left to right as seen.</summary>
    public Orientation Mirrored() => this with { MirroredAcross = !MirroredAcross };
}

/// <summary>A window of photon counts, drawn from black to full brightness.</summary>
public readonly record struct PhotonWindow(double From, double To);
