using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// The active frame resolved on the recording: its milliseconds, as <see cref="ResultsBot.Span"/>
/// gives them ((0, 0) without a millisecond index), and the photons they hold.
/// </summary>
public sealed record FrameSpan(int Index, long Start, long Stop, long From, long Count);

/// <summary>A frame's edges while they are dragged, in milliseconds.</summary>
public sealed record FrameDrag(int Frame, long Start, long Stop);

/// <summary>One frame resolved on the recording: its milliseconds and its photon count.</summary>
public sealed record FrameRow(long Start, long Stop, long Photons);

/// <summary>
/// The millisecond index of the recording; nothing without a recording.
/// </summary>
public sealed class IndexBot : Bot
{
    public readonly Input<Recording?> Recording;
    public readonly Output<MsIndex?> Index;

    public IndexBot()
    {
        Recording = AddInput<Recording?>("recording");
        Index = AddOutput<MsIndex?>("index");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Index.Set(Recording.Value is { } recording ? new MsIndex(recording, recording.ReadMilliseconds()) : null);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The active frame's span, with a drag of that frame applied, and one row per frame; nothing
/// without frames or an index.
/// </summary>
public sealed class FrameBot : Bot
{
    public readonly Input<ValueList<FlimFrame>?> Frames;
    public readonly Input<int> Active;
    public readonly Input<MsIndex?> Index;
    public readonly Input<FrameDrag?> Drag;
    public readonly Output<FrameSpan?> Span;
    public readonly Output<ValueList<FrameRow>?> Rows;

    public FrameBot()
    {
        Frames = AddInput<ValueList<FlimFrame>?>("frames");
        Active = AddInput<int>("active");
        Index = AddInput<MsIndex?>("index");
        Drag = AddInput<FrameDrag?>("drag");
        Span = AddOutput<FrameSpan?>("span");
        Rows = AddOutput<ValueList<FrameRow>?>("rows");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        if (Frames.Value is not { } frames || Index.Value is not { } index)
        {
            Span.Set(null);
            Rows.Set(null);
            return Task.CompletedTask;
        }

        Rows.Set(new ValueList<FrameRow>(frames.Select(frame =>
        {
            var (start, stop) = ResultsBot.Span(frame, index);
            var (_, count) = Photons(index, start, stop);
            return new FrameRow(start, stop, count);
        })));

        if (frames.Count == 0)
        {
            Span.Set(null);
            return Task.CompletedTask;
        }

        int active = Math.Clamp(Active.Value, 0, frames.Count - 1);
        var (from, to) = ResultsBot.Span(frames[active], index);
        // Only a drag of the active frame moves its span; the rows keep the frames as they are.
        if (Drag.Value is { } drag && drag.Frame == active && index.End > 0)
            (from, to) = (drag.Start, drag.Stop);
        var (first, photons) = Photons(index, from, to);
        Span.Set(new FrameSpan(active, from, to, first, photons));
        return Task.CompletedTask;
    }

    /// <summary>The first photon and the photon count of milliseconds [start, stop); the whole
    /// recording without a millisecond index.</summary>
    private static (long From, long Count) Photons(MsIndex index, long start, long stop)
    {
        if (index.End == 0) return (0, index.Of.PhotonCount);
        long from = index.PhotonsBefore(start);
        return (from, index.PhotonsBefore(stop) - from);
    }
}
