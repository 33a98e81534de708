namespace Dravario.One.Flim;

/// <summary>A named interval of a recording, in milliseconds, with its fits and regions.</summary>
public sealed record FlimFrame(string Name, long Start, long? Stop)
{
    /// <summary>The most photons a first frame holds before <see cref="First"/> cuts it short.</summary>
    public const long Budget = 100_000_000;

    /// <summary>
    /// <paramref name="recording"/>'s first stretch, as one frame - the whole of it when it already fits
    /// <paramref name="budget"/>, else the whole milliseconds before the photons pass it.
    /// </summary>
    public static ValueList<FlimFrame> First(Recording recording, long budget = Budget)
    {
        // Recordings within budget, and those with no milliseconds to cut by, stay one open-ended
        // frame.
        if (recording.PhotonCount <= budget || recording.Milliseconds == 0)
            return Whole;

        // Each entry is compared with the budget as a running photon count, so the first entry
        // past it marks where the budget runs out.
        ulong[] millis = recording.ReadMilliseconds();
        int past = Array.FindIndex(millis, n => n > (ulong)budget);
        // The frame ends one millisecond before the first one past the budget, and never below 1.
        // For example, if the first entry past the budget is at 5, the frame ends at 4; if it is
        // at 0, the frame still ends at 1. If no entry passes, the frame ends at the count minus
        // one.
        long end = Math.Max(1, (past < 0 ? millis.Length : past) - 1);
        return [new FlimFrame(Whole[0].Name, 0, end)];
    }

    /// <summary>The whole recording as one frame.</summary>
    public static ValueList<FlimFrame> Whole { get; } = [new FlimFrame("Frame 1", 0, null)];

    /// <summary>The tail model's fit of this frame, or <c>null</c> when the frame carries none.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public FlimResult? TailResult { get; init; }

    /// <summary>The fit against a Gaussian impulse response, or <c>null</c> when the frame carries none.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("irfResult")]
    public FlimResult? GaussIrfResult { get; init; }

    /// <summary>The fit against the recording's own measured instrument response, or <c>null</c> when the frame carries none.</summary>
    public FlimResult? MeasuredIrfResult { get; init; }

    /// <summary>This frame's fit of the model of <paramref name="kind"/>.</summary>
    public FlimResult? ResultOf(ModelKind kind) => kind switch
    {
        ModelKind.Tail => TailResult,
        ModelKind.GaussIrf => GaussIrfResult,
        _ => MeasuredIrfResult,
    };

    /// <summary>This frame with its result for <paramref name="result"/>'s model.</summary>
    public FlimFrame With(FlimResult result) => result.Model.Kind switch
    {
        ModelKind.Tail => this with { TailResult = result },
        ModelKind.GaussIrf => this with { GaussIrfResult = result },
        _ => this with { MeasuredIrfResult = result },
    };

    /// <summary>The regions this frame holds.</summary>
    public ValueList<FlimRegion> Regions { get; init; } = FlimRegion.None;

    /// <summary>Which model the frame shows, or <c>null</c> before one is chosen.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public FlimModel? Model { get; init; }

    /// <summary>
    /// The fault in <paramref name="frame"/> - a span that starts below zero or ends at or before its start, no regions,
    /// more than 64 of them, or a region whose outline is at fault - or <c>null</c> when it checks out.
    /// </summary>
    internal static string? Fault(FlimFrame frame)
    {
        // A null Stop means the frame runs to the recording's end, so only a set Stop is checked
        // against Start.
        if (frame.Start < 0 || frame.Stop is { } stop && stop <= frame.Start)
            return $"a frame from {frame.Start} ms to {frame.Stop} ms";

        // Null regions count as a fault, while an empty list passes the checks below.
        if (frame.Regions is not { } regions)
            return "a frame with no regions";
        if (regions.Count > RegionMap.MaxRegions)
            return $"a frame of {regions.Count} regions";
        // The first faulty outline is reported, and a null region hands a null outline to the
        // check.
        return regions.Select(r => RegionOutline.Fault(r?.Outline)).FirstOrDefault(f => f is not null);
    }
}
