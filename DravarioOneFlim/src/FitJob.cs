namespace Dravario.One.Flim;

/// <summary>
/// The fit in flight - <see cref="Done"/> frames of <see cref="Total"/>, with the last message - for the
/// pages to show; or no fit at all (<see cref="Idle"/>).
/// </summary>
/// <param name="Done">The frames fit so far.</param>
/// <param name="Total">The frames in all of the fit.</param>
/// <param name="Running">Whether a fit was running.</param>
/// <param name="Said">The last message of the fit.</param>
public sealed record FitJob(int Done, int Total, bool Running, string? Said = null)
{
    /// <summary>Whether the job fit the recording's impulse response (IRF).</summary>
    public bool Irf { get; init; }

    /// <summary>Whether the job fit lifetimes.</summary>
    public bool Lifetimes { get; init; }

    /// <summary>The deviance of each iteration of a fit that found the lifetimes.</summary>
    public ValueList<double> Deviances { get; init; }

    /// <summary>Why the fit stopped early, or none.</summary>
    public string? Stopped { get; init; }

    /// <summary>Whether the job exports each frame as it goes.</summary>
    public bool Export { get; init; }

    /// <summary>Whether the job works on a frame range - <see cref="Done"/> and <see cref="Total"/> then count its items.</summary>
    public bool Range { get; init; }

    /// <summary>No fit at all.</summary>
    public static FitJob Idle { get; } = new(0, 0, false, null);
}
