/*
 * Translates protobuf request messages into analysis values, and builds the FlimState and JobState
 * replies from a document, its analysis graph, the fit jobs and pending failures. Readers of
 * optional messages return null when the message is absent. The cursor and outline readers refuse
 * an absent message with Refusal.Invalid, and each enum reader does the same for any value it does
 * not list. State only reads graph values, which the caller has already refreshed, and fills each
 * optional reply section only when its value exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravario.Gauss;
using Dravario.One.Flim;
using Dravario.One.Kernel;
using Dravario.One.Remote;
using Google.Protobuf;

namespace Dravario.One.Flim.Remote;

/// <summary>Translations between wire values and analysis values.</summary>
internal static class Wire
{
    /// <summary>Reads an optional wire time window.</summary>
    public static TimeWindow? Window(Proto.OneV1.TimeWindow? window) =>
        window is null ? null : new TimeWindow(window.FromNs, window.ToNs);

    /// <summary>Reads an optional photon window.</summary>
    public static PhotonWindow? Window(Proto.OneV1.PhotonWindow? window) =>
        window is null ? null : new PhotonWindow(window.From, window.To);

    /// <summary>Writes a time window.</summary>
    public static Proto.OneV1.TimeWindow Of(TimeWindow window) =>
        new() { FromNs = window.From, ToNs = window.To };

    /// <summary>Reads spatial orientation.</summary>
    public static Orientation Of(Proto.OneV1.Orientation? way) =>
        way is null ? Orientation.Default : new(way.Transposed, way.MirroredAcross, way.MirroredDown);

    /// <summary>Reads a lifetime starting value.</summary>
    public static LifetimeGuess Of(Proto.OneV1.LifetimeGuess guess) =>
        new(guess.GuessNs, guess.MinNs, guess.MaxNs, guess.Held);

    /// <summary>Reads an optional non-lifetime starting value.</summary>
    public static ParameterGuess? Guess(Proto.OneV1.ParameterGuess? guess) =>
        guess is null ? null : new(
            guess.Guess, guess.Held,
            guess.HasMin ? guess.Min : null,
            guess.HasMax ? guess.Max : null);

    /// <summary>Reads an optional wire spectrum grid.</summary>
    public static SpectrumGrid? Grid(Proto.OneV1.SpectrumGrid? grid) =>
        grid is null ? null : new(grid.FirstNs, grid.LastNs, grid.Count);

    /// <summary>Updates phasor settings from a request; an absent period becomes none.</summary>
    public static FlimPhasor Of(Proto.OneV1.PhasorRequest request, FlimPhasor was) => was with
    {
        Harmonic = request.Harmonic,
        Period = request.HasPeriodNs ? request.PeriodNs : null,
        MinimumPhotons = request.MinimumPhotons,
    };

    /// <summary>Reads a cursor.</summary>
    public static PhasorCursor Of(Proto.OneV1.PhasorCursor? cursor) =>
        cursor is null
            ? throw Refusal.Invalid("a cursor that is none")
            : new(cursor.Name, Outline(cursor.Anchors));

    /// <summary>Reads an editable path.</summary>
    public static RegionOutline.Path Outline(IEnumerable<Proto.OneV1.PathAnchor> anchors)
    {
        // A missing wire point falls back to the given default, so an anchor with no handle in or
        // handle out gets a handle lying on the anchor itself.
        DetectorPoint At(Proto.OneV1.DetectorPoint? p, DetectorPoint at) => p is null ? at : new(p.X, p.Y);
        return new(new(anchors.Select(a =>
        {
            // An anchor without a position becomes (NaN, NaN) instead of being refused, and its
            // missing handles then also become NaN through the fallback below.
            var anchor = At(a.At, new DetectorPoint(double.NaN, double.NaN));
            return new PathAnchor(At(a.HandleIn, anchor), anchor, At(a.HandleOut, anchor));
        })));
    }

    /// <summary>Reads an optional wire region outline.</summary>
    public static RegionOutline Outline(Proto.OneV1.RegionOutline? outline) =>
        outline is null
            ? throw Refusal.Invalid("a region with no outline")
            : RegionOutline.Of(Of(outline.Shape), [.. outline.Points.Select(p => new DetectorPoint(p.X, p.Y))]);

    /// <summary>Reads a wire region shape.</summary>
    public static RegionShape Of(Proto.OneV1.RegionShape shape) => shape switch
    {
        Proto.OneV1.RegionShape.Rectangle => RegionShape.Rectangle,
        Proto.OneV1.RegionShape.Ellipse => RegionShape.Ellipse,
        Proto.OneV1.RegionShape.Polygon => RegionShape.Polygon,
        _ => throw Refusal.Invalid($"No region shape {(int)shape}"),
    };

    /// <summary>Reads a wire estimator.</summary>
    public static Estimator Of(Proto.OneV1.Estimator estimator) => estimator switch
    {
        Proto.OneV1.Estimator.Median => Estimator.Median,
        Proto.OneV1.Estimator.Mean => Estimator.Mean,
        _ => throw Refusal.Invalid($"No estimator {(int)estimator}"),
    };

    /// <summary>Reads a wire fit mode.</summary>
    public static FlimMode Of(Proto.OneV1.FlimMode mode) => mode switch
    {
        Proto.OneV1.FlimMode.Intensity => FlimMode.Intensity,
        Proto.OneV1.FlimMode.Lifetime => FlimMode.Lifetime,
        Proto.OneV1.FlimMode.Fitted => FlimMode.Fitted,
        Proto.OneV1.FlimMode.Phasor => FlimMode.Phasor,
        Proto.OneV1.FlimMode.Cursors => FlimMode.Cursors,
        _ => throw Refusal.Invalid($"No mode {(int)mode}"),
    };

    /// <summary>Reads a wire model kind.</summary>
    public static ModelKind Of(Proto.OneV1.ModelKind kind) => kind switch
    {
        Proto.OneV1.ModelKind.Tail => ModelKind.Tail,
        Proto.OneV1.ModelKind.GaussIrf => ModelKind.GaussIrf,
        Proto.OneV1.ModelKind.MeasuredIrf => ModelKind.MeasuredIrf,
        _ => throw Refusal.Invalid($"No model kind {(int)kind}"),
    };

    /// <summary>Describes the analysis state for the remote caller.</summary>
    /// <param name="graph">The already refreshed analysis values.</param>
    /// <param name="failures">Failures not yet told to the caller.</param>
    public static Proto.OneV1.FlimState State(Kernel.Document<FlimAnalysis> document, FlimGraph graph,
        FlimFits fits, TickFailures failures)
    {
        // At least one frame is needed here: with an empty list the clamp's upper bound would be
        // -1, below its lower bound of 0, and Math.Clamp throws.
        var source = document.Content.Value.Frames;
        // Absent values become neutral wire defaults: an empty problem text, 0 for the channel
        // width and the timeline bin, and an idle job when no fit job is set.
        var state = new Proto.OneV1.FlimState
        {
            Document = Handles.Describe(document),
            Problem = graph.Recording.Problem.Value ?? "",
            ActiveFrame = Math.Clamp(graph.ActiveFrame.Value, 0, source.Count - 1),
            SelectedRegion = graph.SelectedRegion.Value,
            ChannelPs = graph.Decay.Decay.Value?.ChannelPicoseconds ?? 0,
            TimelineBinS = graph.Timeline.Timeline.Value?.BinSeconds ?? 0,
            Job = Of(fits.Job.Value ?? FitJob.Idle),
            OwnModel = graph.Model.Own.Value,
        };
        // The recording section is filled only when a recording is loaded; a recording without a
        // file GUID gets an empty Uuid.
        if (graph.Recording.Recording.Value is { } recording)
            state.Recording = new Proto.OneV1.RecordingInfo
            {
                Path = recording.Path,
                Uuid = recording.FileGuid?.ToString() ?? "",
                Photons = recording.PhotonCount,
                Milliseconds = recording.Milliseconds,
                ChannelPs = recording.ChannelPicoseconds,
                Positions = recording.Positions,
                Channels = recording.Channels,
                Tdc = recording.Tdc,
                Attributes = { recording.Attributes },
            };
        // The computed rows are used only when their count matches the document's frames, which
        // keeps rows[k] in range. For example, with 3 frames but 2 rows, every frame falls back to
        // its own times and reports 0 photons.
        var rows = graph.Frame.Rows.Value is { Count: var n } rs && n == source.Count ? rs : null;
        // Without rows, Start comes from the frame, Stop from the frame or 0 when the frame has
        // none, and Photons is 0.
        state.Frames.AddRange(source.Select((frame, k) => new Proto.OneV1.FrameRow
        {
            Name = frame.Name,
            StartMs = rows?[k].Start ?? frame.Start,
            StopMs = rows is null ? frame.Stop ?? 0 : rows[k].Stop,
            Photons = rows?[k].Photons ?? 0,
            Regions = { frame.Regions.Select(region => region.Name) },
        }));
        // The spans section is sent only after the background, tail and window spans have been
        // computed.
        if (graph.Spans.Spans.Value is { } spans)
            state.Spans = new()
            {
                Background = Of(spans.Background),
                Tail = Of(spans.Tail),
                Window = Of(spans.Window),
            };
        // The phasor section needs only the map. The root phasor and the line fit can each be
        // absent on their own, and their fields then become NaN, 0 photons or an empty verdict, so
        // a missing value is not confused with a real zero.
        if (graph.PhasorMap.Map.Value is { } map)
        {
            var root = graph.RootPhasor.Phasor.Value;
            var line = graph.PhasorLine.Line.Value;
            state.Phasor = new()
            {
                Calibration = map.Calibration,
                Harmonic = map.Harmonic,
                OmegaRadPerNs = map.Omega,
                G = root?.Value.G ?? double.NaN,
                S = root?.Value.S ?? double.NaN,
                TauPhiNs = root?.TauPhi ?? double.NaN,
                TauPhiErrNs = root?.TauPhiError ?? double.NaN,
                TauMNs = root?.TauM ?? double.NaN,
                TauMErrNs = root?.TauMError ?? double.NaN,
                Photons = root?.Photons ?? 0,
                Cloud = map.Cloud.Length,
                LineTau1Ns = line?.Tau1 ?? double.NaN,
                LineTau1ErrNs = line?.Tau1Error ?? double.NaN,
                LineTau2Ns = line?.Tau2 ?? double.NaN,
                LineTau2ErrNs = line?.Tau2Error ?? double.NaN,
                LineChi2 = line?.ChiSquare ?? double.NaN,
                LineVerdict = line?.Verdict ?? "",
                Cursors = { map.Cursors.Select(c => new Proto.OneV1.PhasorCursorState
                {
                    Name = c.Name, Pixels = c.Pixels, G = c.G, S = c.S,
                    TauPhiNs = c.TauPhi, TauMNs = c.TauM,
                }) },
            };
        }
        // Failures are added after every other field, so each reply carries the failures still
        // pending at the time it is built.
        state.Failed.AddRange(failures.Failed);
        return state;
    }

    /// <summary>Describes a job without including whole fits.</summary>
    public static Proto.OneV1.JobState Of(FitJob job)
    {
        // Kind is chosen by precedence: irf, then lifetimes, export and range. Any other job
        // counts as "fit" when it is running, has a total or has a message; otherwise Kind is
        // empty. For example, a job with both Irf and Export set reports "irf", and an idle job
        // with Total 0 and no message reports "".
        var state = new Proto.OneV1.JobState
        {
            Kind = job.Irf ? "irf" : job.Lifetimes ? "lifetimes" : job.Export ? "export"
                : job.Range ? "range" : job.Running || job.Total > 0 || job.Said is not null ? "fit" : "",
            Done = job.Done,
            Total = job.Total,
            Running = job.Running,
            Said = job.Said ?? "",
            Stopped = job.Stopped ?? "",
        };
        // Deviances are copied only when the job carries them; the whole fits are never included
        // in the reply.
        if (job.Deviances is { } deviances) state.Deviances.AddRange(deviances);
        return state;
    }
}
