namespace Dravario.One.Flim;

/// <summary>
/// The selection the session previews its estimation over.
/// </summary>
public sealed record FlimPreview
{
    /// <summary>
    /// The photon time window, in nanoseconds, the visible signal is estimated over; unset
    /// by default.
    /// </summary>
    public TimeWindow? Window { get; init; }

    /// <summary>
    /// The estimator the preview runs.
    /// </summary>
    public Estimator Estimator { get; init; }
}

/// <summary>A photon time window, in nanoseconds.</summary>
/// <param name="From">The first arrival kept, in nanoseconds.</param>
/// <param name="To">The last arrival kept, in nanoseconds.</param>
public readonly record struct TimeWindow(double From, double To);
