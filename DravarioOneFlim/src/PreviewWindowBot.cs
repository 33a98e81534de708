using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// Resolves the preview from the pooled response and the drawn window, in whole channels;
/// without a drawn window, from the peak channel to the end.
/// </summary>
public sealed class PreviewWindowBot : Bot
{
    /// <summary>The pooled response.</summary>
    public readonly Input<PooledDecay> Decay;

    /// <summary>The drawn window; nothing when none is drawn.</summary>
    public readonly Input<TimeWindow?> Window;

    /// <summary>The preview, or nothing when no response is loaded.</summary>
    public readonly Output<PreviewWindow> Preview;

    public PreviewWindowBot()
    {
        Decay = AddInput<PooledDecay>("decay");
        Window = AddInput<TimeWindow?>("window");
        Preview = AddOutput<PreviewWindow>("preview");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Preview.Set(Decay.Value is { } decay ? Resolve(decay, Window.Value) : null);
        return Task.CompletedTask;
    }

    /// <summary>The interval the preview is over: the drawn window floored and ceilinged
    /// into channels, or from the peak channel to the end when none is drawn.</summary>
    public static PreviewWindow Resolve(PooledDecay decay, TimeWindow? window)
    {
        int[] counts = decay.Photons;
        // The channel width is turned from picoseconds into nanoseconds, the unit the windows are
        // in.
        double channel = decay.ChannelPicoseconds / 1000;
        int from, to;

        if (window is { } drawn)
        {
            // Flooring the start and ceiling the end widens the drawn window to whole channels;
            // the end is never before the start or past the last channel.
            from = Math.Clamp((int)Math.Floor(drawn.From / channel), 0, counts.Length);
            to = Math.Clamp((int)Math.Ceiling(drawn.To / channel), from, counts.Length);
        }
        else
        {
            // Without a window, the preview runs from the first highest channel to the end; an
            // empty decay gives the empty interval 0 to 0.
            from = counts.Length != 0 ? Array.IndexOf(counts, counts.Max()) : 0;
            to = counts.Length;
        }

        // The times are recomputed from the whole channels, so they can be wider than the drawn
        // window.
        return new PreviewWindow(new TimeWindow(from * channel, to * channel), from, to);
    }
}
