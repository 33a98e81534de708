/*
 * Maps each FLIM RPC method onto a handler that looks up the session document by id, checks that
 * it is a FLIM analysis, and reaches that document's own command, fit, history, enhancement and
 * export services. Most verbs go through Verb and Apply: the command runs under Guard, then the
 * call waits for the document to settle and returns the fresh state. Fit-style jobs go through
 * Job, which ties the call's cancellation to stopping the fits and waits for both the job and the
 * document before answering. Map must be called on a dispatcher before any of these handlers can
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Dravario.One.Kernel;
using Dravario.One.Remote;
using Dravario.Proto.OneV1;

using static Dravario.Proto.OneV1.FlimMethod;
using static Dravario.One.Remote.Handles;
using static Dravario.One.Remote.Refusal;

namespace Dravario.One.Flim.Remote;

/// <summary>Exposes FLIM commands as a session RPC service: the record, state and the generic
/// array read, then one method per <see cref="FlimCommands"/> verb grouped response, ROI, crop, windows, fit
/// and model, export and result tables, phasor (region, cursors, vectors, determinate and from-line
/// estimation) and the frame
/// mutators (verbs resolve the document through the session).</summary>
public sealed class FlimService
{
    // The handling, enhancement and history layers are document services, so this façade reads
    // them off the document.
    private readonly DocumentList _documents;
    /// <summary>
    /// Only read in GetArray, where the demo edition burns a watermark into image arrays.
    /// </summary>
    private readonly Edition _edition;

    /// <summary>
    /// Both lookups are required, so construction throws if the kernel provider lacks the document
    /// list or the edition.
    /// </summary>
    public FlimService(IServiceProvider kernel)
    {
        _documents = kernel.GetRequiredService<DocumentList>();
        _edition = kernel.GetRequiredService<Edition>();
    }

    /// <summary>
    /// A fresh wrapper is built for each call, and every property resolves its service from the
    /// document's provider on each access, so nothing is cached between calls.
    /// </summary>
    private sealed record Analysis(Document<FlimAnalysis> Document)
    {
        public FlimGraph Graph => Document.Services.GetRequiredService<FlimGraph>();

        public FlimCommands Commands => Document.Services.GetRequiredService<FlimCommands>();

        public FlimFits Fits => Document.Services.GetRequiredService<FlimFits>();

        /// <summary>
        /// Uses the optional lookup: when the document's services have no IFlimExport, reading this
        /// property throws the refusal from Edition.NotInDemo instead.
        /// </summary>
        public IFlimExport Export =>
            Document.Services.GetService<IFlimExport>() ?? throw Edition.NotInDemo("Export");

        // The document's enhancement and history services: the settled-render wait in GetArray, and
        // Undo / Redo.
        public FlimEnhance Enhance => Document.Services.GetRequiredService<FlimEnhance>();

        public FlimHistory History => Document.Services.GetRequiredService<FlimHistory>();

        /// <summary>
        /// Builds the wire state from the document, its graph, its fits and its tick failures, with
        /// no wait; callers that mutate use Settled instead.
        /// </summary>
        public FlimState State() => Wire.State(
            Document, Graph, Fits, Document.Services.GetRequiredService<TickFailures>());

        // Waits for the document to settle, so the state is up to date before it answers, rather
        // than asking the client to sleep and re-read.
        public FlimState Settled(CancellationToken ct)
        {
            Wait(() => Document.WhenSettled(ct));
            return State();
        }
    }

    // A document that is not a FLIM analysis is a state conflict, not "not found" — the id is valid
    // to the session, the operation does not apply.
    private Analysis Find(string id)
    {
        // Handles.Find resolves the id within the session's document list before the type check
        // below.
        var document = Handles.Find(_documents, id);
        // A matching document is wrapped; any other type is refused with a message such as "Plot
        // is a Chart, not a FLIM analysis".
        return document is Document<FlimAnalysis> flim
            ? new Analysis(flim)
            : throw Refusal.State($"{document.Title} is a {document.Type.Name}, not a FLIM analysis");
    }

    /// <summary>
    /// The shared path of every handler registered through Verb.
    /// </summary>
    private FlimState Apply(string id, Action<FlimCommands> verb, CancellationToken ct)
    {
        var analysis = Find(id);
        // If the command throws, the call ends here and no settle wait happens.
        Guard(() => verb(analysis.Commands));

        return analysis.Settled(ct);
    }

    // Runs a fit job to its end and answers once the document has settled; a cancelled call stops
    // the fits.
    private JobState Job(string id, Func<FlimFits, Task<FitJob>> start, CancellationToken ct)
    {
        // Fits is read once, so the same instance is started and, on cancellation, stopped.
        var analysis = Find(id);
        var fits = analysis.Fits;
        // The job is started before the cancellation hook is registered, so the hook always has a
        // running job to stop.
        var run = Guard(() => start(fits));
        // Disposing the registration at the end of the block means a cancellation arriving after
        // the reply no longer stops later fits.
        using (ct.Register(fits.Stop))
        {
            var job = Wait(() => run);
            // The settle wait ignores the caller's token, so even a cancelled call answers only
            // after the stopped fits have left the document settled.
            Wait(() => analysis.Document.WhenSettled(CancellationToken.None));
            return Wire.Of(job);
        }
    }

    // Registers every FLIM method with the dispatcher.
    public void Map(Dispatcher d)
    {
        // Serialises the current content to JSON without waiting for the document to settle,
        // unlike the mutating verbs.
        d.Add<DocumentRequest, FlimRecord>(GetRecord, (r, _) => new FlimRecord
        {
            Json = FlimFile.ToJson(Find(r.Id).Document.Content.Value)
        });
        // Returns the state as it is now; no settle wait.
        d.Add<DocumentRequest, FlimState>(
            GetState, (r, _) => Find(r.Id).State());
        // Each Verb line registers a method whose request is unpacked by the lambda and handed to
        // FlimCommands, with the settled state as the reply.
        Verb<IntRequest>(d, SetPixelSize, (x, r) => x.SetPixelSize(r.Value));
        Verb<IntRequest>(d, StepPixelSize, (x, r) => x.StepPixelSize(r.Value));
        Verb<IntRequest>(d, SetTdcChannel, (x, r) => x.SetTdcChannel(r.Value));

        // Time windows arrive as wire messages and are converted through Wire.Window before
        // reaching the command.
        Verb<TimeWindowRequest>(d, SetPreviewWindow, (x, r) => x.SetPreviewWindow(Wire.Window(r.Window)));
        Verb<TimeWindowRequest>(d, SetLifetimeWindow, (x, r) => x.SetLifetimeWindow(Wire.Window(r.Window)));
        Verb<TimeWindowRequest>(d, SetBackgroundSpan, (x, r) => x.SetBackgroundSpan(Wire.Window(r.Window)));

        Verb<TimeWindowRequest>(d, SetTailSpan, (x, r) => x.SetTailSpan(Wire.Window(r.Window)));

        Verb<TimeWindowRequest>(d, SetWindow, (x, r) => x.SetWindow(Wire.Window(r.Window)));

        Verb<EstimatorRequest>(d, SetEstimator, (x, r) => x.SetEstimator(Wire.Of(r.Estimator)));
        Verb<ModeRequest>(d, SetMode, (x, r) => x.SetMode(Wire.Of(r.Mode)));
        Verb<PhotonWindowRequest>(d, SetPhotonWindow, (x, r) => x.SetPhotonWindow(Wire.Window(r.Window)));
        Verb<DoubleRequest>(d, SetContrast, (x, r) => x.SetContrast(r.Value));
        Verb<IntRequest>(d, SetAmplitudes, (x, r) => x.SetAmplitudes(r.Value));
        Verb<AmplitudeWindowRequest>(d, SetAmplitudeWindow, (x, r) =>
            x.SetAmplitudeWindow(r.Component, Wire.Window(r.Window)));
        Verb<BoolRequest>(d, SetEnhanceBrightness, (x, r) =>
            x.SetEnhanceBrightness(r.Value));
        Verb<BoolRequest>(d, SetEnhanceLifetime, (x, r) =>
            x.SetEnhanceLifetime(r.Value));
        Verb<IntRequest>(d, SetMapPhotons, (x, r) => x.SetMapPhotons(r.Value));
        // Undo and Redo call the history service directly, outside Guard and outside FlimCommands,
        // then answer with the settled state.
        d.Add<DocumentRequest, FlimState>(Undo, (r, ct) =>
        {
            var analysis = Find(r.Id);
            analysis.History.Undo();
            return analysis.Settled(ct);
        });
        d.Add<DocumentRequest, FlimState>(Redo, (r, ct) =>
        {
            var analysis = Find(r.Id);
            analysis.History.Redo();
            return analysis.Settled(ct);
        });

        Verb<DoubleRequest>(d, SetGamma, (x, r) => x.SetGamma(r.Value));
        Verb<BoolRequest>(d, SetLog, (x, r) => x.SetLog(r.Value));
        Verb<OrientationRequest>(d, SetOrientation, (x, r) => x.SetOrientation(Wire.Of(r.Orientation)));
        Verb<IntRequest>(d, RotateOrientation, (x, r) => x.RotateOrientation(r.Value));
        Verb<DocumentRequest>(d, MirrorOrientation, (x, _) => x.MirrorOrientation());

        Verb<LifetimesRequest>(d, SetLifetimes, (x, r) =>
            x.SetLifetimes(r.Lifetimes.Select(item => Wire.Of(item))));
        Verb<ModelKindRequest>(d, SetModelKind, (x, r) => x.SetModelKind(Wire.Of(r.Kind)));
        Verb<TimeWindowRequest>(d, SetDtRange, (x, r) => x.SetDtRange(Wire.Window(r.Window)));
        Verb<PathRequest>(d, SetResponse, (x, r) => x.SetResponse(r.Path));
        // An unset optional field passes null rather than a number.
        Verb<OptionalDoubleRequest>(d, SetResponseFloor, (x, r) =>
            x.SetResponseFloor(r.HasValue ? r.Value : null));
        Verb<DoubleRequest>(d, SetReference, (x, r) => x.SetReference(r.Value));
        Verb<BoolRequest>(d, SetReferenceFree, (x, r) => x.SetReferenceFree(r.Value));
        // The SetBackground method is routed to the command's SetBeta.
        Verb<ParameterRequest>(d, SetBackground, (x, r) => x.SetBeta(Wire.Guess(r.Guess)));
        Verb<ParameterRequest>(d, SetShift, (x, r) => x.SetShift(Wire.Guess(r.Guess)));
        Verb<BoolRequest>(d, SetOwnModel, (x, r) => x.SetOwnModel(r.Value));
        Verb<DocumentRequest>(d, ApplyModelToAll, (x, _) => x.ApplyModelToAll());

        Verb<SpectrumRequest>(d, SetSpectrum, (x, r) => x.SetSpectrum(Wire.Grid(r.Grid)));
        Verb<DocumentRequest>(d, LifetimesFromSpectrum, (x, _) => x.LifetimesFromSpectrum());
        // Registered by hand rather than through Verb because the request is converted against the
        // document's current phasor value, which needs the analysis in hand.
        d.Add<PhasorRequest, FlimState>(SetPhasor, (r, ct) =>
        {
            var analysis = Find(r.Id);
            Guard(() => analysis.Commands.SetPhasor(
                Wire.Of(r, analysis.Document.Content.Value.Phasor)));
            return analysis.Settled(ct);
        });
        Verb<DocumentRequest>(d, LifetimesFromLine, (x, _) => x.LifetimesFromLine());
        Verb<PhasorCursorsRequest>(d, SetPhasorCursors, (x, r) =>
            x.SetPhasorCursors(r.Cursors.Select(item => Wire.Of(item))));
        // A missing cursor or an empty name both pass null as the name.
        Verb<PhasorCursorRequest>(d, AddPhasorCursor, (x, r) =>
            x.AddPhasorCursor(Wire.Of(r.Cursor).Outline, string.IsNullOrEmpty(r.Cursor?.Name) ? null : r.Cursor!.Name));
        Verb<PhasorCursorRequest>(d, SetPhasorCursor, (x, r) =>
            x.SetPhasorCursor(r.Index, Wire.Of(r.Cursor).Outline));
        Verb<RenameRequest>(d, RenamePhasorCursor, (x, r) => x.RenamePhasorCursor(r.Index, r.Name));
        Verb<IntRequest>(d, RemovePhasorCursor, (x, r) => x.RemovePhasorCursor(r.Value));
        Verb<IntRequest>(d, RegionFromPhasorCursor, (x, r) => x.RegionFromPhasorCursor(r.Value));

        Verb<IntRequest>(d, SelectFrame, (x, r) => x.SelectFrame(r.Value));
        Verb<SplitRequest>(d, SplitFrames, (x, r) =>
            x.SplitFrames(r.DurationMs, r.OffsetMs, r.GapMs));
        Verb<StringRequest>(d, SetFrames, (x, r) => x.SetFrames(r.Value));
        Verb<DocumentRequest>(d, WholeRecording, (x, _) => x.WholeRecording());
        Verb<RenameRequest>(d, RenameFrame, (x, r) => x.RenameFrame(r.Index, r.Name));

        Verb<MoveFrameRequest>(d, MoveFrame, (x, r) => x.MoveFrame(r.Index, r.StartMs, r.StopMs));
        Verb<CutFrameRequest>(d, CutFrame, (x, r) => x.CutFrame(r.Index, r.AtMs));
        // An empty name is passed as null; protobuf strings are never null, so only the length is
        // checked.
        Verb<AddFrameRequest>(d, AddFrame, (x, r) => x.AddFrame(r.StartMs, r.StopMs,
            r.Name.Length > 0 ? r.Name : null));
        Verb<IntRequest>(d, RemoveFrame, (x, r) => x.RemoveFrame(r.Value));
        Verb<DuplicateFrameRequest>(d, DuplicateFrame, (x, r) =>
            x.DuplicateFrame(r.Index, r.StartMs));

        Verb<AddRegionRequest>(d, AddRegion, (x, r) => x.AddRegion(Wire.Outline(r.Outline),
            r.Name.Length > 0 ? r.Name : null));
        Verb<ReshapeRegionRequest>(d, ReshapeRegion, (x, r) =>
            x.ReshapeRegion(r.Index, Wire.Outline(r.Outline)));
        Verb<RenameRequest>(d, RenameRegion, (x, r) => x.RenameRegion(r.Index, r.Name));
        Verb<IntRequest>(d, RemoveRegion, (x, r) => x.RemoveRegion(r.Value));
        Verb<IntRequest>(d, SelectRegion, (x, r) => x.SelectRegion(r.Value));
        Verb<DocumentRequest>(d, CopyRegions, (x, _) => x.CopyRegions());
        Verb<PathRequest>(d, Locate, (x, r) => x.Locate(r.Path));

        // The All flag chooses between fitting every item and fitting only the active one; either
        // way Job runs it to its end.
        d.Add<FitRequest, JobState>(Fit, (r, ct) =>
            Job(r.Id, fits => r.All ? fits.FitAll() : fits.FitActive(), ct));
        d.Add<FindIrfRequest, JobState>(FindIrf, (r, ct) =>
            Job(r.Id, fits => fits.FindIrf(r.FromResponse), ct));
        d.Add<DocumentRequest, JobState>(FindLifetimes, (r, ct) =>
            Job(r.Id, fits => fits.FindLifetimes(), ct));
        d.Add<DocumentRequest, JobState>(GuessDtRange, (r, ct) =>
            Job(r.Id, fits => fits.GuessDtRange(), ct));
        // Export-all runs as a fit job, so it shares Job's cancel-to-stop and settle behaviour.
        d.Add<PathRequest, JobState>(ExportAll, (r, ct) =>
            Job(r.Id, fits => fits.ExportAll(r.Path), ct));
        // Stop returns the settled state, so clients need not re-read.
        d.Add<DocumentRequest, FlimState>(Stop, (r, ct) =>
        {
            var analysis = Find(r.Id);
            analysis.Fits.Stop();
            return analysis.Settled(ct);
        });

        d.Add<PathRequest, ExportReply>(Export, (r, ct) =>
        {
            var analysis = Find(r.Id);
            // The reply names the files it wrote.
            var export = Guard(() => analysis.Export);
            // The caller's token is passed into the export itself, and the call blocks until it
            // yields the written paths.
            var paths = Wait(() => export.Export(r.Path, ct));
            return new ExportReply { Paths = { paths } };
        });
        d.Add<DocumentRequest, ResultsReply>(Results, (r, _) =>
        {
            var analysis = Find(r.Id);
            // The CSV is built from the document and graph as they are now, without a settle wait.
            return new ResultsReply { Csv = Guard(() =>
                FlimTables.ResultsCsv(analysis.Document, analysis.Graph)) };
        });

        d.Add<ArrayRequest, ArrayReply>(FlimMethod.GetArray, GetArray);
    }

    /// <summary>
    /// The constraints require a protobuf message that carries a document id, so Apply can look the
    /// document up from r.Id.
    /// </summary>
    private void Verb<TRequest>(Dispatcher d, FlimMethod method, Action<FlimCommands, TRequest> verb)
        where TRequest : IMessage<TRequest>, IRequest, new()
    {
        // The request captured by the lambda is handed to the verb only after Apply has found the
        // analysis.
        d.Add<TRequest, FlimState>(method, (r, ct) => Apply(r.Id, x => verb(x, r), ct));
    }

    private ArrayReply GetArray(ArrayRequest r, CancellationToken ct)
    {
        var analysis = Find(r.Id);
        // GetArray waits for the latest enhancement, then for the document to settle, before it reads.
        Wait(() => analysis.Enhance.Latest);
        Wait(() => analysis.Document.WhenSettled(ct));
        // Arrays.Of picks the array by the requested name from the graph and current content, and
        // receives the call's token.
        var array = Guard(() => Arrays.Of(
            analysis.Graph, analysis.Document.Content.Value, r.Name, ct));
        // In the demo edition image arrays carry the watermark; data arrays never do.
        if (_edition.IsDemo && Watermark.Images.Contains(r.Name))
        {
            // The burned array replaces the original, so the reply carries only the watermarked
            // pixels.
            array = Watermark.Burn(array);
        }

        var reply = new ArrayReply
        {
            Dtype = array.Dtype,
            Data = UnsafeByteOperations.UnsafeWrap(array.Data)
        };
        // Shape is a repeated protobuf field, so it is filled by AddRange rather than assigned.
        reply.Shape.AddRange(array.Shape);
        return reply;
    }
}
