/*
 * Reads the photons of one frame span from a recording, publishes them and counts each real read.
 * When the recording is not TDC-based and the output already holds photons for the same recording
 * object, start and count, the held value is republished instead of reading again; TDC-based
 * recordings are read on every run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;

namespace Dravario.One.Flim;

public sealed class PhotonsBot : Bot
{
    private int _reads;
    public readonly Input<Recording?>   Recording;
    public readonly Input<FrameSpan?>   Span;
    public readonly Input<int>          TdcChannel;
    public readonly Output<Photons?>    Photons;

    public PhotonsBot()
    {
        Recording = AddInput<Recording?>("recording");
        Span     = AddInput<FrameSpan?>("span");
        TdcChannel = AddInput<int>("tdc channel");
        Photons     = AddOutput<Photons?>("photons");
    }

    /// <summary>
    /// Read count for observers on other threads; it pairs with the interlocked increment after
    /// each read.
    /// </summary>
    public int Reads => Volatile.Read(in _reads);

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Recording? recording = Recording.Value;
        FrameSpan? span = Span.Value;

        if (recording is null || span is null)
        {
            Photons.Set(null);
            return Task.CompletedTask;
        }

        // For a recording that is not TDC-based the same span is always the same photons - no
        // reason to read it again.
        if (!recording.Tdc && Photons.Value is { } held
            && ReferenceEquals(held.Of, recording) && held.From == span.From && held.Count == span.Count)
        {
            Photons.Set(held);
            return Task.CompletedTask;
        }

        // The span count must fit an int or checked throws OverflowException; a TDC channel below
        // 1 is raised to 1.
        Photons.Set(recording.Read(span.From, checked((int) span.Count),
            new ParallelOptions { CancellationToken = cancellationToken }, int.Max(1, TdcChannel.Value)));
        Interlocked.Increment(ref _reads);
        return Task.CompletedTask;
    }
}
