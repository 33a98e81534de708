/*
 * Graph bots that each read their inputs, set one or two outputs synchronously and return a
 * completed task. SpansBot converts the pooled decay's background, tail and fit-window spans from
 * channels to nanoseconds. RootModelBot and ResultsBot resolve the model for each frame and
 * region, and ResultsBot builds result rows with staleness flags that RootRowBot picks from for
 * the active frame and selected region. LiveFitBot replaces that row with a fresh fit while its
 * frame or region is dragged, and FitCurveBot turns a row's result into model values and residuals
 * over the decay's channels.
 */
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>Spans: the background, tail and fit window of the pooled decay, in nanoseconds.</summary>
public sealed class SpansBot : Bot
{
    public readonly Input<PooledDecay> Decay;
    public readonly Input<FlimModel> Model;
    public readonly Input<DtRange> DtRange;
    public readonly Output<FitSpans?> Spans;
    public SpansBot()
    {
        Decay = AddInput<PooledDecay>("decay");
        Model = AddInput<FlimModel>("model");
        DtRange = AddInput<DtRange>("dt range");
        Spans = AddOutput<FitSpans?>("spans");
    }
    protected override System.Threading.Tasks.Task RunBot(System.Threading.CancellationToken cancellationToken)
    {
        if (Decay.Value is not { } decay || Model.Value is not { } model)
        { Spans.Set(null); return System.Threading.Tasks.Task.CompletedTask; }

        // Channel width in picoseconds divided by 1000 gives nanoseconds per channel; with 50 ps
        // channels, channel 40 lies at 2 ns.
        var ns = decay.ChannelPicoseconds / 1000d;
        var (tailStart, tailEnd) = TailFitter.Tail(decay, model, DtRange.Value);
        // The background span is found relative to the tail start, so the tail has to be computed
        // first.
        var (backFirst, backLast) = TailFitter.Background(decay, model, tailStart, DtRange.Value);
        var (windowFirst, windowLast) = GaussIrfFitter.Window(decay, model, DtRange.Value);
        Spans.Set(new FitSpans(
            new(backFirst * ns, backLast * ns),
            new(tailStart * ns, tailEnd * ns),
            new(windowFirst * ns, windowLast * ns)));
        return System.Threading.Tasks.Task.CompletedTask;
    }
}

public sealed record FitSpans(TimeWindow Background, TimeWindow Tail, TimeWindow Window);

/// <summary>Root model: the model of the active frame and selected region, and whether that region owns it; nothing without a default.</summary>
public sealed class RootModelBot : Bot
{
    public readonly Input<ValueList<FlimFrame>?> Frames;
    public readonly Input<FlimModel?> Default;
    public readonly Input<int> Active;
    public readonly Input<int> Selected;
    public readonly Output<FlimModel?> Out;
    public readonly Output<bool> Own;
    public RootModelBot()
    {
        Frames = AddInput<ValueList<FlimFrame>?>("frames");
        Default = AddInput<FlimModel?>("default");
        Active = AddInput<int>("active");
        Selected = AddInput<int>("selected");
        Out = AddOutput<FlimModel?>("out");
        Own = AddOutput<bool>("own");
    }
    protected override System.Threading.Tasks.Task RunBot(System.Threading.CancellationToken cancellationToken)
    {
        if (Default.Value is not { } settings)
        { Out.Set(null); Own.Set(false); return System.Threading.Tasks.Task.CompletedTask; }
        // A null frame list is treated as empty rather than producing no model.
        var frames = Frames.Value ?? new ValueList<FlimFrame>([]);
        // Active is clamped into the frame range, so 3 frames with active 7 pick frame 2. With no
        // frames, the upper bound stays 0 instead of -1.
        var active = Math.Clamp(Active.Value, 0, Math.Max(0, frames.Count - 1));
        Out.Set(FlimAnalysis.ModelOf(frames, settings, active, Selected.Value));
        Own.Set(FlimAnalysis.OwnsModel(frames, active, Selected.Value));
        return System.Threading.Tasks.Task.CompletedTask;
    }
}

/// <summary>Results: one row per frame and per region of it, the frame's own first, each marked stale when it
/// no longer matches its model, span, outline, channel width or recording.</summary>
public sealed class ResultsBot : Bot
{
    public readonly Input<ValueList<FlimFrame>?> Frames;
    public readonly Input<FlimModel?> Model;
    public readonly Input<MsIndex?> Index;
    public readonly Input<int> TdcChannel;
    public readonly Output<ValueList<ResultRow>?> Rows;
    public ResultsBot()
    {
        Frames = AddInput<ValueList<FlimFrame>?>("frames");
        Model = AddInput<FlimModel?>("model");
        Index = AddInput<MsIndex?>("index");
        TdcChannel = AddInput<int>("tdc channel");
        Rows = AddOutput<ValueList<ResultRow>?>("rows");
    }
    protected override System.Threading.Tasks.Task RunBot(System.Threading.CancellationToken cancellationToken)
    {
        if (Frames.Value is not { } frames || Index.Value is not { } index || Model.Value is not { } model)
            { Rows.Set(null); return System.Threading.Tasks.Task.CompletedTask; }
        var tdc = TdcChannel.Value;
        // SelectMany passes each frame's index k, which serves both as the row's frame number and
        // as the frame for the model lookup.
        Rows.Set(new ValueList<ResultRow>(frames.SelectMany((frame, k) =>
        {
            // Region rows carry their list index and outline. The frame's own row is prepended
            // with region -1 and no outline, so each frame's rows start with it.
            return frame.Regions.Select((region, i) => Row(i, region.Name, region.ResultOf, region.Outline))
                .Prepend(Row(-1, frame.Name, frame.ResultOf, null));

            // Each row resolves the model for its own frame and region and asks for the result of
            // that model's kind. A row without a result is never stale.
            ResultRow Row(int i, string name, Func<ModelKind, FlimResult?> of, RegionOutline? outline)
            {
                var own = FlimAnalysis.ModelOf(frames, model, k, i);
                var result = of(own.Kind);
                return new(k, i, name, result, result is not null && IsResultStale(result, own, frame, outline, index, tdc));
            }
        })));
        return System.Threading.Tasks.Task.CompletedTask;
    }
    public static (long Start, long Stop) Span(FlimFrame frame, MsIndex index) =>
        index.End == 0 ? (0, 0) : (frame.Start, frame.Stop ?? index.End);

    public static bool IsResultStale(FlimResult result, FlimModel model, FlimFrame frame, RegionOutline? region, MsIndex index, int tdc)
    {
        var recording = index.Of;
        // For TDC recordings the channel width comes from the tdc input, raised to at least 1,
        // instead of the recording's stored width.
        var channelPicoseconds = recording.Tdc ? Math.Max(1, tdc) : recording.ChannelPicoseconds;
        // The current model takes the result's own kind before Effective is applied, so the kind
        // itself is never compared. A change in any other effective setting, the span, the
        // outline, the channel width or the recording's file id marks the result stale.
        return result.Model != (model with { Kind = result.Model.Kind }).Effective()
            || (result.Start, result.Stop) != Span(frame, index)
            || result.Region != region
            || result.ChannelPicoseconds != channelPicoseconds
            || result.Recording != recording.FileGuid;
    }
}

/// <summary>Selected row: the active frame's row for the selected region, else the frame's own; nothing while there are no rows.</summary>
public sealed class RootRowBot : Bot
{
    public readonly Input<ValueList<ResultRow>?> Rows;
    public readonly Input<int> Active;
    public readonly Input<int> Selected;
    public readonly Output<ResultRow?> Row;
    public RootRowBot()
    {
        Rows = AddInput<ValueList<ResultRow>?>("rows");
        Active = AddInput<int>("active");
        Selected = AddInput<int>("selected");
        Row = AddOutput<ResultRow?>("row");
    }
    protected override System.Threading.Tasks.Task RunBot(System.Threading.CancellationToken cancellationToken)
    {
        if (Rows.Value is not { Count: > 0 } rows)
        { Row.Set(null); return System.Threading.Tasks.Task.CompletedTask; }
        // Rows come out in frame order, so the last row holds the highest frame index and bounds
        // the clamp.
        var frame = Math.Clamp(Active.Value, 0, rows[^1].Frame);
        // A selected region with no row in this frame falls back to the frame's own row, whose
        // region index is negative.
        Row.Set(rows.FirstOrDefault(r => r.Frame == frame && r.Region == Selected.Value)
            ?? rows.FirstOrDefault(r => r.Frame == frame && r.Region < 0));
        return System.Threading.Tasks.Task.CompletedTask;
    }
}

/// <summary>The live branch: while its own frame or region is dragged, the saved row refitted on the inspected
/// decay under its outline, when a current result is wanted; otherwise the saved row passes through untouched.</summary>
public sealed class LiveFitBot : Bot
{
    public readonly Input<ResultRow?> Saved;
    public readonly Input<FrameDrag?> Drag;
    public readonly Input<RegionDrag?> RegionDrag;
    public readonly Input<bool> Wanted;
    public readonly Input<PooledDecay?> Decay;
    public readonly Input<FrameSpan?> Span;
    public readonly Input<ValueList<RegionOutline>?> Outlines;
    public readonly Input<FlimModel?> Model;
    public readonly Input<DtRange> DtRange;
    public readonly Input<ResponseDecay?> Response;
    public readonly Input<Recording?> Recording;
    public readonly Input<FlimPicture?> Quick;
    public readonly Output<ResultRow?> Row;
    public LiveFitBot()
    {
        Saved = AddInput<ResultRow?>("saved");
        Drag = AddInput<FrameDrag?>("drag");
        RegionDrag = AddInput<RegionDrag?>("region drag");
        Wanted = AddInput<bool>("wanted");
        Decay = AddInput<PooledDecay?>("decay");
        Span = AddInput<FrameSpan?>("span");
        Outlines = AddInput<ValueList<RegionOutline>?>("outlines");
        Model = AddInput<FlimModel?>("model");
        DtRange = AddInput<DtRange>("dt range");
        Response = AddInput<ResponseDecay?>("response");
        Recording = AddInput<Recording?>("recording");
        Quick = AddInput<FlimPicture?>("quick");
        Row = AddOutput<ResultRow?>("row");
    }
    private readonly RootFitter _fitter = new();

    protected override System.Threading.Tasks.Task RunBot(System.Threading.CancellationToken cancellationToken)
    {
        // A frame drag counts when it targets the frame whose span is inspected; a region drag
        // counts when it matches the saved row's frame and region.
        var dragging = Dragged(Drag.Value, RegionDrag.Value, Saved.Value, Span.Value);
        // Outside a drag the saved row passes through unchanged. During a drag the output becomes
        // the refit, or null when it cannot be made.
        Row.Set(dragging ? Fit(cancellationToken) : Saved.Value);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public static bool Dragged(FrameDrag? drag, RegionDrag? regionDrag, ResultRow? saved, FrameSpan? span) =>
        drag is { } own && own.Frame == span?.Index
        || regionDrag is { } of && saved is { } row && of.Frame == row.Frame && of.Region == row.Region;

    private ResultRow? Fit(System.Threading.CancellationToken ct)
    {
        // Refitting needs every one of these inputs. A Gaussian IRF model without an IRF, or a
        // measured-IRF model without a response decay, also gives null instead of a fit.
        if (!Wanted.Value
            || Saved.Value is not { } row
            || Span.Value is not { } span
            || Decay.Value is not { } decay
            || Model.Value is not { } settings
            || Recording.Value is not { } recording
            || (settings is { Kind: ModelKind.GaussIrf, Irf: null } || (settings.Kind == ModelKind.MeasuredIrf && Response.Value is null)))
            return null;
        // A negative region marks the frame's own row, which is fitted without an outline.
        var outline = row.Region < 0 ? null : Outlines.Value?[row.Region];
        // The model goes to the fitter with its spectrum cleared, and the span bounds and the
        // recording's file id are passed along with it.
        var result = _fitter.Fit(decay, settings with { Spectrum = null }, Response.Value,
            span.Start, span.Stop, recording.FileGuid, DtRange.Value, outline, ct);
        // A cancelled run throws here instead of publishing a fit made for superseded inputs.
        ct.ThrowIfCancellationRequested();
        // The refit was made from the current inputs, so the row is marked not stale.
        return row with { Result = result, Stale = false };
    }
}

/// <summary>The fit rendered as a curve to overlay on the decay, sampled over the fitted window, with each
/// bin's Poisson deviance residual alongside; nothing while the row is stale or was fitted at another
/// channel width.</summary>
public sealed class FitCurveBot : Bot
{
    public readonly Input<PooledDecay?> Decay;
    public readonly Input<ResultRow?> Row;
    public readonly Input<ResponseDecay?> Response;
    public readonly Output<FitCurve?> Curve;
    public FitCurveBot()
    {
        Decay = AddInput<PooledDecay?>("decay");
        Row = AddInput<ResultRow?>("row");
        Response = AddInput<ResponseDecay?>("response");
        Curve = AddOutput<FitCurve?>("curve");
    }
    protected override System.Threading.Tasks.Task RunBot(System.Threading.CancellationToken cancellationToken)
    {
        Curve.Set(For(Decay.Value, Row.Value, Response.Value));
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public static FitCurve? For(PooledDecay? decay, ResultRow? row, ResponseDecay? response)
    {
        // A curve needs a non-stale row with at least one component, fitted at the decay's current
        // channel width, because every channel position below is derived from that width.
        if (decay is null || row is not { Stale: false, Result: { Components.Count: > 0 } result } || result.ChannelPicoseconds != decay.ChannelPicoseconds)
            return null;
        var ns = decay.ChannelPicoseconds / 1000d;
        var count = result.Components.Count;
        var channels = decay.Photons.Length;
        // Converts nanoseconds to the nearest channel, clamped to 0..channels so the value can
        // serve as an exclusive end; with 25 ps channels, 1 ns maps to channel 40.
        int Channel(double t) => Math.Clamp((int)Math.Round(t / ns), 0, channels);

        var values = new double[channels];
        var residuals = new double[channels];
        // Channels outside the evaluated range stay NaN, which also keeps them out of the residual
        // loop.
        Array.Fill(values, double.NaN);
        Array.Fill(residuals, double.NaN);
        int first, last;
        if (result.Model.Kind == ModelKind.MeasuredIrf && result.Window is { } measured)
        {
            if (response is null) return null;
            first = Channel(measured.From); last = Channel(measured.To);
            // Parameters in channel units: background, component amplitudes, shift, reference
            // lifetime, then component lifetimes. Two components give [background, a0, a1, shift,
            // reference, t0, t1].
            var parameters = new double[3 + 2 * count];
            parameters[0] = result.Background; parameters[1 + count] = result.Shift / ns; parameters[2 + count] = result.ReferenceLifetime / ns;
            for (var i = 0; i < count; i++) { parameters[1 + i] = result.Components[i].Amplitude; parameters[3 + count + i] = result.Components[i].Lifetime / ns; }
            // Only the window's channels are evaluated, and the model writes straight into that
            // slice of values.
            Dravario.Gauss.MeasuredIrfDecayFit.Model(MeasuredIrfFitter.Irf(response, (first, last), result.Model), parameters, values.AsSpan(first, last - first));
        }
        else if (result.Window is { } window && result.Model.Irf is { } irf)
        {
            first = Channel(window.From); last = Channel(window.To);
            // Same layout without the reference lifetime: background, amplitudes, shift,
            // lifetimes.
            var parameters = new double[2 + 2 * count];
            parameters[0] = result.Background; parameters[1 + count] = result.Shift / ns;
            for (var i = 0; i < count; i++) { parameters[1 + i] = result.Components[i].Amplitude; parameters[2 + count + i] = result.Components[i].Lifetime / ns; }
            Dravario.Gauss.GaussIrfDecayFit.Model(GaussIrfFitter.Irf(irf, ns, first, 0d), parameters, values.AsSpan(first, last - first));
        }
        else
        {
            var r = result.Components;
            // Without an IRF, the tail model takes only background, amplitudes and lifetimes.
            var parameters = new double[1 + 2 * count];
            parameters[0] = result.Background;
            for (var i = 0; i < count; i++) { parameters[1 + i] = r[i].Amplitude; parameters[1 + count + i] = r[i].Lifetime / ns; }
            // the background span carries the flat background, the tail span the exponential model
            var backgroundTo = Channel(result.BackgroundSpan.To);
            var tailFirst = Channel(result.TailSpan.From);
            var backgroundFrom = Channel(result.BackgroundSpan.From);
            var tailLast = Channel(result.TailSpan.To);
            first = backgroundFrom; last = tailLast;              // one run, the gap between the two spans left unfilled
            // The background span is filled with the flat background value from its first channel
            // up to its end channel.
            values.AsSpan(first, backgroundTo - first).Fill(result.Background);
            Dravario.Gauss.ExpTailFit.Model(parameters, values.AsSpan(tailFirst, tailLast - tailFirst));
        }
        // Residuals are computed only across the evaluated run and only where a model value is
        // finite, so the unfilled gap between spans keeps NaN residuals.
        for (var i = first; i < last; i++)
            if (double.IsFinite(values[i]))
                residuals[i] = Dravario.Gauss.PoissonDeviance.Residual(decay.Photons[i], values[i]).Item1;
        return new(values, residuals);
    }
}
