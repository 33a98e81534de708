using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// The phasor sums per harmonic of one selection: a single sweep over twice the harmonic count. Absent until the inputs are present; regained from the held memo when the frame is known.
public sealed class PhasorMomentsBot : Bot
{
    /// The sorted selection the work runs over.
    public readonly Input<Sorted2D<ushort>> Sorted;
    /// The integrated decay—its channel width, its extent, and the window's ends.
    public readonly Input<PooledDecay> Decay;
    /// The fit model—its window.
    public readonly Input<FlimModel> Model;
    /// The effective range—its period and its ends.
    public readonly Input<DtRange> DtRange;
    /// The settings—the typed period and the harmonic count.
    public readonly Input<FlimPhasor> Settings;
    /// The recording—whether it is a TDC line.
    public readonly Input<Recording> Recording;
    public readonly Input<FlimPicture> Quick;
    /// The frame the held sweeps are keyed by.
    public readonly Input<FrameKey> Frame;
    /// <summary>
    /// Unset while a required input is absent; regained from the memo when the frame key is found
    /// there.
    /// </summary>
    public readonly Output<PhasorMoments> Moments;

    /// The memo the sweeps are held in across runs.
    public Memo<object, object>? Held { get; set; }

    public PhasorMomentsBot()
    {
        Sorted = AddInput<Sorted2D<ushort>>("sorted");
        Decay = AddInput<PooledDecay>("decay");
        Model = AddInput<FlimModel>("model");
        DtRange = AddInput<DtRange>("dt range");
        Settings = AddInput<FlimPhasor>("settings");
        Recording = AddInput<Recording>("recording");
        Quick = AddInput<FlimPicture>("quick");
        Frame = AddInput<FrameKey>("frame");
        Moments = AddOutput<PhasorMoments>("moments");
    }

    /// <summary>
    /// Reads every input once, so one run sees a single consistent set of values.
    /// </summary>
    protected override Task RunBot(CancellationToken cancellationToken)
    {
        var sorted = Sorted.Value;
        var decay = Decay.Value;
        var model = Model.Value;
        var settings = Settings.Value;
        var recording = Recording.Value;
        if (sorted == null || decay == null || model == null || settings == null || recording == null)
        {
            // Clears the output, so a stale sweep from earlier inputs never stays visible.
            Moments.Set(null);
            return Task.CompletedTask;
        }

        var frame = Frame.Value;
        // Without a frame there is no key, so the sweep is neither looked up nor held.
        var key = frame != null ? new MomentsKey(frame, model, DtRange.Value, settings) : null;
        if (key != null && Held?.Get(key) is PhasorMoments held)
        {
            Moments.Set(held);
            return Task.CompletedTask;
        }

        var moments = For(sorted, decay, model, DtRange.Value, settings, recording,
            new ParallelOptions { CancellationToken = cancellationToken });
        // A null sweep is never held, so a later run with the same key sweeps again.
        if (key != null && moments != null) Held?.Put(key, moments);
        Moments.Set(moments);
        return Task.CompletedTask;
    }

    /// The period in nanoseconds with the words naming where it comes from. Null for a TDC line with no period typed or in the range.
    public static (double, string)? Period(FlimPhasor settings, Recording recording, PooledDecay decay, DtRange? dtRange)
    {
        if (settings.Period is { } typed) return (typed, "typed");
        // Picoseconds to nanoseconds: a 12.5 ps channel gives 0.0125 ns.
        var ns = decay.ChannelPicoseconds / 1000.0;
        var extent = decay.Photons.Length * ns;
        // A range period stands unless the decay looks cut; a cut TAC decay falls back to the
        // channel extent, while a TDC line keeps the range period.
        if (dtRange?.Period is { } range)
            return !Cut(decay.Photons, dtRange.Range, ns) ? (range, "the decay's extent")
                : recording.Tdc ? (range, "the decay's extent, cut at the window's end")
                : (extent, "the TAC's channels, the decay cut at their end");
        return recording.Tdc ? null : (extent, "the TAC's channels");
    }

    /// Whether the range's last channels hold more than twice the counts of its first—up to thirty-two channels at each end.
    public static bool Cut(int[] photons, TimeWindow range, double ns)
    {
        // Window ends are rounded to channels and clamped to the decay, so a window past the data
        // cannot index outside it.
        var from = Math.Max(0, (int)Math.Round(range.From / ns));
        var to = Math.Min(photons.Length, (int)Math.Round(range.To / ns));
        // At most thirty-two channels, and never more than half the window, so the two ends never
        // overlap; a window under two channels gives no verdict.
        var span = Math.Min(32, (to - from) / 2);
        if (span < 1) return false;
        double edge = 0, tail = 0;
        for (var i = 0; i < span; i++) { edge += photons[from + i]; tail += photons[to - 1 - i]; }
        return tail > 2 * edge;
    }

    /// The sweep for a selection. Null for a periodless TDC selection or an empty window.
    public static PhasorMoments? For(Sorted2D<ushort> sorted, PooledDecay decay, FlimModel model, DtRange? dtRange,
        FlimPhasor settings, Recording recording, ParallelOptions? options)
    {
        var channelNs = decay.ChannelPicoseconds / 1000.0;
        if (Period(settings, recording, decay, dtRange) is not { } found) return null;
        var (period, word) = found;
        var (from, to) = GaussIrfFitter.Window(decay, model, dtRange);
        // An empty or inverted window has nothing to sweep.
        if (to - from < 1) return null;
        // The sweep's step is radians per channel: a 12.5 ns period with 0.0125 ns channels gives
        // 2π/1000 per channel.
        var omega = 2 * Math.PI / period;
        return new PhasorMoments(
            Sorted2DPhasors.Run(sorted, from, to - from, omega * channelNs, 2 * settings.Harmonic, options),
            sorted.XBins, sorted.YBins, from, to - from, omega * channelNs, omega,
            word, settings.Harmonic);
    }
}
