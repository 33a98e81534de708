/*
 * Two bots support memoization of per-span results. FrameKeyBot combines a recording's file
 * identifier, a span's bounds, the pixel size and the TDC channel into a key. MemoKeeperBot evicts
 * held memo entries whose keys name spans or rows missing from the current frame and result lists.
 * Keys that are not IFrameKeyed are never dropped.
 */
using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// Bundles a recording and the acquisition parameters into the <see cref="FrameKey"/> of a span.
/// </summary>
public sealed class FrameKeyBot : Bot
{
    public readonly Input<FrameSpan> Span;
    public readonly Input<Recording> Recording;
    public readonly Input<int> PixelSize;
    public readonly Input<int> TdcChannel;
    public readonly Output<FrameKey> Key;

    public FrameKeyBot()
    {
        Span = AddInput<FrameSpan>("span");
        Recording = AddInput<Recording>("recording");
        PixelSize = AddInput<int>("pixel size");
        TdcChannel = AddInput<int>("tdc channel");
        Key = AddOutput<FrameKey>("key");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        FrameSpan? span = Span.Value;
        Recording? recording = Recording.Value;
        // Emits null when either the span or the recording is missing.
        Key.Set(span is null || recording is null
            ? null
            : new FrameKey(recording.FileGuid, span.Start, span.Stop, PixelSize.Value, TdcChannel.Value));
        return Task.CompletedTask;
    }
}

/// <summary>
/// Drops memoized values keyed to spans or rows that are no longer there, reporting the number removed.
/// </summary>
public sealed class MemoKeeperBot : Bot
{
    public readonly Input<ValueList<FrameRow>> Frames;
    public readonly Input<ValueList<ResultRow>> Results;
    public readonly Output<int> Dropped;

    public Memo<object, object>? Held { get; set; }

    public MemoKeeperBot()
    {
        Frames = AddInput<ValueList<FrameRow>>("frames");
        Results = AddInput<ValueList<ResultRow>>("results");
        Dropped = AddOutput<int>("dropped");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        // Missing lists count as empty, so every frame-keyed entry is then dropped.
        var frames = Frames.Value ?? new ValueList<FrameRow>([]);
        var results = Results.Value ?? new ValueList<ResultRow>([]);

        var spans = frames.Select(static f => (f.Start, f.Stop)).ToHashSet();
        var rows = results.ToHashSet();

        // Only the (Start, Stop) pair of a frame is compared. A key with a null row is judged on
        // its span alone. With no held memo, zero is reported.
        Dropped.Set(Held?.Drop(key => key is IFrameKeyed keyed
            && (!spans.Contains((keyed.Frame.Start, keyed.Frame.Stop))
                || keyed.Row is not null && !rows.Contains(keyed.Row))) ?? 0);
        return Task.CompletedTask;
    }
}
