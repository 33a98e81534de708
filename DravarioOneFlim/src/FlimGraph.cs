/*
 * Builds the processing graph for one analysis document. Selector nodes project fields of the
 * document's FlimAnalysis, and fixed nodes carry data from the recording file through photons,
 * sorting, counts, decays, fits, maps and phasors to the pictures. Several caching nodes share one
 * size-limited memo. A UI bridge on the kernel loop keeps that memo's budget in step with a
 * settings variable. Every binding is made in the constructor before the graph is built, and
 * Dispose releases only that bridge.
 */
using System;
using System.Linq;
using Dravario.Forky;
using Dravario.One.Kernel;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// Disposable because it owns the bridge that watches the held-bytes setting; the graph and its
/// nodes are not disposed here.
/// </summary>
public sealed class FlimGraph : IDisposable
{
  /// <summary>
  /// Created in the constructor on the kernel loop and disposed in Dispose; its only job here is
  /// forwarding held-bytes changes into Held.Budget.
  /// </summary>
  private readonly UiBridge _budget;
  /// <summary>
  /// Each SelectBot below pairs a label with a projection from its input type; the ones typed on
  /// FlimAnalysis all take the document content as input.
  /// </summary>
  public SelectBot<FlimAnalysis, RecordingReference> Reference { get; }
  public SelectBot<FlimAnalysis, int> PixelSize { get; }
  public SelectBot<FlimAnalysis, int> TdcChannel { get; }
  public SelectBot<FlimAnalysis, ValueList<FlimFrame>> Frames { get; }
  public SelectBot<FlimAnalysis, TimeWindow?> PreviewWindow { get; }
  public SelectBot<FlimAnalysis, Estimator> Estimator { get; }
  public SelectBot<FlimAnalysis, FlimDisplay> Display { get; }
  public SelectBot<FlimAnalysis, Orientation> Orientation { get; }
  /// <summary>
  /// Combines the document's frames, the record-level model, the active frame and the selected
  /// region; its output is the model that the downstream nodes use.
  /// </summary>
  public RootModelBot Model { get; } = new();
  public SelectBot<FlimAnalysis, FlimModel> RecordModel { get; }
  public SelectBot<FlimAnalysis, FlimMode> Mode { get; }
  public SelectBot<FlimAnalysis, bool> MapWanted { get; }
  /// <summary>
  /// Projects from FlimModel, not FlimAnalysis, and is fed from Model.Out, so the response
  /// reference follows the model that RootModelBot resolves.
  /// </summary>
  public SelectBot<FlimModel, RecordingReference> ResponseReference { get; }
  /// <summary>
  /// Starts idle; Fitting is derived from it, so changes to Job reach Picture through Fitting.
  /// </summary>
  public Var<FitJob> Job { get; } = new (FitJob.Idle);
  public SelectBot<FitJob, bool> Fitting { get; }
  /// <summary>
  /// Fed from RootRow.Row; a row whose Result is null gives 0 components.
  /// </summary>
  public SelectBot<ResultRow, int> Components { get; }
  public EnhanceBot Enhance { get; } = new();
  public OrientEnhancedBot OrientEnhanced { get; } = new();
  public EnhanceMapBot EnhanceMap { get; } = new();
  public OrientMapBot OrientEnhancedMap { get; } = new();
  /// <summary>
  /// One counter shared by Enhance and EnhanceMap, starting at 0.
  /// </summary>
  public Var<int> EnhanceArrived { get; } = new (0);
  public Var<bool> Enhancing { get; } = new (false);
  public SelectBot<FlimAnalysis, bool> EnhanceCountsWanted { get; }
  public SelectBot<FlimAnalysis, bool> EnhanceMapWanted { get; }
  public SelectBot<FlimAnalysis, int> MapPhotons { get; }
  public FrameKeyBot FrameKey { get; } = new ();
  /// <summary>
  /// Single memo instance handed to Counts, Map, PhasorMoments, Keeper, Enhance, EnhanceMap and
  /// QuickPicture, so their cached values compete for one byte budget.
  /// </summary>
  public Memo<object, object> Held { get; }
  public MemoKeeperBot Keeper { get; } = new();
  public ResponseBot Response { get; } = new();
  public ResponseFloorBot ResponseFloor { get; } = new();
  public IndexBot Index { get; } = new();
  public TimelineBot Timeline { get; } = new();
  public FrameBot Frame { get; } = new();
  public PhotonsBot Photons { get; } = new();
  public SortBot Sort { get; } = new();
  public CountsBot Counts { get; } = new();
  public DecayBot Decay { get; } = new();
  public PreviewWindowBot Preview { get; } = new();
  public LifetimeBot Lifetime { get; } = new();
  public PhotonsHistogramBot PhotonsHistogram { get; } = new();
  public LifetimeHistogramBot LifetimeHistogram { get; } = new();
  public OrientBot Orient { get; } = new();
  public OrientLifetimeBot OrientLifetime { get; } = new();
  public PictureBot Picture { get; } = new();
  public QuickPictureBot QuickPicture { get; } = new();
  public RegionsBot Regions { get; } = new();
  public RegionMapBot RegionMap { get; } = new();
  public RegionDecaysBot RegionDecays { get; } = new();
  public RootDecayBot Root { get; } = new();
  public SpansBot Spans { get; } = new();
  public ResultsBot Results { get; } = new();
  public RootRowBot RootRow { get; } = new();
  public LiveFitBot LiveFit { get; } = new();
  public FitCurveBot Curve { get; } = new();
  public IrfCurveBot Irf { get; } = new();
  public MapBot Map { get; } = new();
  public ShownLifetimeBot Shown { get; } = new();
  public OrientMapBot OrientMap { get; } = new();
  public PhasorMomentsBot PhasorMoments { get; } = new();
  public PhasorCalibrationBot PhasorCalibration { get; } = new();
  public PhasorMapBot PhasorMap { get; } = new();
  public RootPhasorBot RootPhasor { get; } = new();
  public PhasorLineBot PhasorLine { get; } = new();
  public PhasorDensityBot PhasorDensity { get; } = new();
  public OrientPhasorBot OrientPhasor { get; } = new();
  public SelectBot<FlimAnalysis, DtRange> DtRange { get; }
  public SelectBot<FlimAnalysis, FlimPhasor> PhasorSettings { get; }
  public RecordingBot Recording { get; }
  /// <summary>
  /// Shared retry counter: both Recording and Response bind to it, so one change reaches both
  /// loaders.
  /// </summary>
  public Var<int> Attempts { get; } = new (0);
  public Var<int> ActiveFrame { get; } = new (0);
  public Var<FrameDrag?> DraggedFrame { get; } = new (null);
  public Var<RegionDrag?> DraggedRegion { get; } = new (null);
  /// <summary>
  /// Starts at -1 and feeds Model, Root, RootRow and PhasorMap.
  /// </summary>
  public Var<int> SelectedRegion { get; } = new (-1);
  public ExecutableGraph Graph { get; }

  /// <summary>
  /// The cast throws InvalidCastException if the document does not hold a FlimAnalysis.
  /// </summary>
  public FlimGraph (Document document, RecordingFile file, Settings settings, AppKernel kernel)
  {
    var analysis = ((Document<FlimAnalysis>)document).Content;
    Reference = new ("recording", analysis => analysis.Recording);
    PixelSize = new ("pixel size", analysis => analysis.PixelSize);
    TdcChannel = new ("tdc channel", analysis => analysis.TdcChannel);
    Frames = new ("frames", analysis => analysis.Frames);
    PreviewWindow = new ("preview", analysis => analysis.Preview.Window);
    Estimator = new ("estimator", analysis => analysis.Preview.Estimator);
    Display = new ("display", analysis => analysis.Display);
    Orientation = new ("orientation", analysis => analysis.Display.Orientation);
    RecordModel = new ("model", analysis => analysis.Model);
    Mode = new ("mode", analysis => analysis.Display.Mode);
    // True only when the display mode is Fitted; gates both LiveFit and Map.
    MapWanted = new ("map wanted", analysis => analysis.Display.Mode == FlimMode.Fitted);
    // True while a job runs, except for export jobs.
    Fitting = new ("fitting", job => job.Running && !job.Export);
    Components = new ("components", row => row.Result?.Components.Count ?? 0);
    MapPhotons = new ("map photons", analysis => analysis.MapPhotons);
    EnhanceCountsWanted = new ("enhance counts wanted", analysis => analysis.Display.EnhanceBrightness);
    EnhanceMapWanted = new ("enhance map wanted", analysis => analysis.Display.EnhanceLifetime);
    ResponseReference = new ("response", model => model.Response);
    DtRange = new ("dt range", analysis => analysis.DtRange);
    PhasorSettings = new ("phasor", analysis => analysis.Phasor);
    Recording = new RecordingBot(file);
    // Starts with the current HeldBytes setting as budget and sizes entries with Bytes.
    Held = new Memo<object, object>(settings.HeldBytes, Bytes);
    Counts.Held = Held;
    Map.Held = Held;
    // Chained assignment gives PhasorMoments and Keeper the same memo.
    PhasorMoments.Held = Keeper.Held = Held;
    Enhance.Held = Held;
    EnhanceMap.Held = Held;
    QuickPicture.Held = Held;
    // The dispatch delegate runs each pass directly when the bridge hands it over.
    _budget = new UiBridge(kernel.Loop, pass => pass());
    // Each change of the setting replaces the memo budget, so the limit follows the setting
    // without rebuilding the graph.
    _budget.Watch(settings.HeldBytesVar, bytes => Held.Budget = bytes);
    Reference.In.Bind(analysis);
    PixelSize.In.Bind(analysis);
    TdcChannel.In.Bind(analysis);
    Frames.In.Bind(analysis);
    PreviewWindow.In.Bind(analysis);
    Estimator.In.Bind(analysis);
    Display.In.Bind(analysis);
    Orientation.In.Bind(analysis);
    RecordModel.In.Bind(analysis);
    // The model node takes the frame list, the record model, the active frame and the selected
    // region.
    Model.Frames.Bind(Frames.Out);
    Model.Default.Bind(RecordModel.Out);
    Model.Active.Bind(ActiveFrame);
    Model.Selected.Bind(SelectedRegion);
    Mode.In.Bind(analysis);
    MapWanted.In.Bind(analysis);
    MapPhotons.In.Bind(analysis);
    EnhanceCountsWanted.In.Bind(analysis);
    EnhanceMapWanted.In.Bind(analysis);
    Fitting.In.Bind(Job);
    ResponseReference.In.Bind(Model.Out);
    DtRange.In.Bind(analysis);
    PhasorSettings.In.Bind(analysis);
    // The loaded recording is the root of most chains: Index, Photons, FrameKey, RegionMap,
    // LiveFit, Response and PhasorMoments all take Recording.Recording.
    Recording.Reference.Bind(Reference.Out);
    Recording.Attempt.Bind(Attempts);
    Index.Recording.Bind(Recording.Recording);
    Timeline.Index.Bind(Index.Index);
    Frame.Frames.Bind(Frames.Out);
    Frame.Active.Bind(ActiveFrame);
    Frame.Index.Bind(Index.Index);
    // Frame.Span, chosen from frames, active frame, index and drag, drives Photons, FrameKey,
    // QuickPicture and LiveFit.
    Frame.Drag.Bind(DraggedFrame);
    Photons.Recording.Bind(Recording.Recording);
    Photons.Span.Bind(Frame.Span);
    Photons.TdcChannel.Bind(TdcChannel.Out);
    // Sorted photons feed Counts, Lifetime, Map and PhasorMoments.
    Sort.Photons.Bind(Photons.Photons);
    Sort.PixelSize.Bind(PixelSize.Out);
    // The key is built from span, recording, pixel size and TDC channel, and goes to every node
    // that uses Held except Keeper.
    FrameKey.Span.Bind(Frame.Span);
    FrameKey.Recording.Bind(Recording.Recording);
    FrameKey.PixelSize.Bind(PixelSize.Out);
    FrameKey.TdcChannel.Bind(TdcChannel.Out);
    // Keeper sees both frame rows and result rows, next to the memo it shares.
    Keeper.Frames.Bind(Frame.Rows);
    Keeper.Results.Bind(Results.Rows);
    Counts.Sorted.Bind(Sort.Sorted);
    Counts.Frame.Bind(FrameKey.Key);
    // Enhance works on the raw counts image; orientation is applied after it, in OrientEnhanced.
    Enhance.Image.Bind(Counts.Image);
    Enhance.Wanted.Bind(EnhanceCountsWanted.Out);
    Enhance.Frame.Bind(FrameKey.Key);
    Enhance.Arrived.Bind(EnhanceArrived);
    OrientEnhanced.Image.Bind(Enhance.Enhanced);
    OrientEnhanced.Orientation.Bind(Orientation.Out);
    // EnhanceMap enhances the unoriented fit map.
    EnhanceMap.Map.Bind(Map.Map);
    EnhanceMap.Wanted.Bind(EnhanceMapWanted.Out);
    EnhanceMap.Frame.Bind(FrameKey.Key);
    EnhanceMap.Row.Bind(LiveFit.Row);
    EnhanceMap.Rows.Bind(Results.Rows);
    EnhanceMap.Response.Bind(Response.Response);
    EnhanceMap.Photons.Bind(MapPhotons.Out);
    EnhanceMap.Arrived.Bind(EnhanceArrived);
    OrientEnhancedMap.Map.Bind(EnhanceMap.Enhanced);
    OrientEnhancedMap.Orientation.Bind(Orientation.Out);
    // Picture gets the oriented enhanced map, but Shown gets the unoriented one, so lifetime
    // histograms are computed before any turning.
    Picture.EnhancedMap.Bind(OrientEnhancedMap.Turned);
    Shown.EnhancedMap.Bind(EnhanceMap.Enhanced);
    // The frame decay feeds Preview, Lifetime, Root, PhasorMoments, PhasorCalibration and
    // RootPhasor.
    Decay.Photons.Bind(Photons.Photons);
    Preview.Decay.Bind(Decay.Decay);
    Preview.Window.Bind(PreviewWindow.Out);
    Lifetime.Sorted.Bind(Sort.Sorted);
    Lifetime.Preview.Bind(Preview.Preview);
    Lifetime.Decay.Bind(Decay.Decay);
    Lifetime.Estimator.Bind(Estimator.Out);
    // Both histograms use the unturned counts image.
    PhotonsHistogram.Image.Bind(Counts.Image);
    LifetimeHistogram.Lifetime.Bind(Shown.Lifetime);
    LifetimeHistogram.Image.Bind(Counts.Image);
    Orient.Image.Bind(Counts.Image);
    Orient.Orientation.Bind(Orientation.Out);
    OrientLifetime.Lifetime.Bind(Shown.Lifetime);
    OrientLifetime.Orientation.Bind(Orientation.Out);
    // Picture collects every oriented layer plus histograms, display settings, fit state and
    // component count.
    Picture.Image.Bind(Orient.Turned);
    Picture.Lifetime.Bind(OrientLifetime.Turned);
    Picture.Display.Bind(Display.Out);
    Picture.Photons.Bind(PhotonsHistogram.Histogram);
    Picture.Lifetimes.Bind(LifetimeHistogram.Histogram);
    Picture.Map.Bind(OrientMap.Turned);
    Picture.Phasors.Bind(OrientPhasor.Turned);
    Picture.Fitting.Bind(Fitting.Out);
    Picture.Components.Bind(Components.Out);
    QuickPicture.Components.Bind(Components.Out);
    Picture.Enhanced.Bind(OrientEnhanced.Turned);
    QuickPicture.Enhanced.Bind(OrientEnhanced.Turned);
    Components.In.Bind(RootRow.Row);
    // QuickPicture gets both the raw and the turned counts image, and the quick Lifetime rather
    // than Shown.
    QuickPicture.Image.Bind(Counts.Image);
    QuickPicture.Turned.Bind(Orient.Turned);
    QuickPicture.Lifetime.Bind(Lifetime.Lifetime);
    QuickPicture.Display.Bind(Display.Out);
    QuickPicture.Photons.Bind(PhotonsHistogram.Histogram);
    QuickPicture.Frame.Bind(FrameKey.Key);
    QuickPicture.Saved.Bind(RootRow.Row);
    QuickPicture.Rows.Bind(Results.Rows);
    QuickPicture.Response.Bind(Response.Response);
    QuickPicture.MapPhotons.Bind(MapPhotons.Out);
    QuickPicture.Drag.Bind(DraggedFrame);
    QuickPicture.RegionDrag.Bind(DraggedRegion);
    QuickPicture.Span.Bind(Frame.Span);
    // Region outlines come from the frames, the active frame and the region drag.
    Regions.Frames.Bind(Frames.Out);
    Regions.Active.Bind(ActiveFrame);
    Regions.Drag.Bind(DraggedRegion);
    RegionMap.Outlines.Bind(Regions.Outlines);
    RegionMap.Recording.Bind(Recording.Recording);
    // Per-region decays come from the same photons as the frame decay, split by the region map.
    RegionDecays.Photons.Bind(Photons.Photons);
    RegionDecays.Map.Bind(RegionMap.Map);
    // Root picks between the frame decay and the region decays using SelectedRegion; its output
    // feeds Spans, LiveFit, Curve, Irf, Map and RootPhasor.
    Root.Frame.Bind(Decay.Decay);
    Root.Regions.Bind(RegionDecays.Decays);
    Root.Selected.Bind(SelectedRegion);
    Spans.Decay.Bind(Root.Decay);
    Spans.Model.Bind(Model.Out);
    Spans.DtRange.Bind(DtRange.Out);
    Results.Frames.Bind(Frames.Out);
    Results.Model.Bind(RecordModel.Out);
    Results.Index.Bind(Index.Index);
    Results.TdcChannel.Bind(TdcChannel.Out);
    // RootRow chooses a saved row from Results by active frame and selected region.
    RootRow.Rows.Bind(Results.Rows);
    RootRow.Active.Bind(ActiveFrame);
    RootRow.Selected.Bind(SelectedRegion);
    // LiveFit gets the saved row, both drags, the wanted flag and the current decay inputs; its
    // Row is read by EnhanceMap, Curve, Irf, Map and the phasor nodes.
    LiveFit.Saved.Bind(RootRow.Row);
    LiveFit.Drag.Bind(DraggedFrame);
    LiveFit.RegionDrag.Bind(DraggedRegion);
    LiveFit.Wanted.Bind(MapWanted.Out);
    LiveFit.Decay.Bind(Root.Decay);
    LiveFit.Span.Bind(Frame.Span);
    LiveFit.Outlines.Bind(Regions.Outlines);
    LiveFit.Model.Bind(Model.Out);
    LiveFit.DtRange.Bind(DtRange.Out);
    LiveFit.Response.Bind(Response.Response);
    LiveFit.Recording.Bind(Recording.Recording);
    // QuickPicture's picture feeds back into LiveFit and PhasorMoments.
    LiveFit.Quick.Bind(QuickPicture.Picture);
    // Response shares Attempts with Recording and follows the model-resolved response reference.
    Response.Reference.Bind(ResponseReference.Out);
    Response.Attempt.Bind(Attempts);
    Response.Recording.Bind(Recording.Recording);
    Response.TdcChannel.Bind(TdcChannel.Out);
    ResponseFloor.Model.Bind(Model.Out);
    ResponseFloor.Response.Bind(Response.Response);
    Curve.Decay.Bind(Root.Decay);
    Curve.Row.Bind(LiveFit.Row);
    Curve.Response.Bind(Response.Response);
    Irf.Decay.Bind(Root.Decay);
    Irf.Model.Bind(Model.Out);
    Irf.Row.Bind(LiveFit.Row);
    Irf.Response.Bind(Response.Response);
    Irf.DtRange.Bind(DtRange.Out);
    // Map needs MapWanted, the sorted photons, fit rows, region map, decay and response; it also
    // uses the shared memo.
    Map.Sorted.Bind(Sort.Sorted);
    Map.Row.Bind(LiveFit.Row);
    Map.Rows.Bind(Results.Rows);
    Map.Regions.Bind(RegionMap.Map);
    Map.PixelSize.Bind(PixelSize.Out);
    Map.Wanted.Bind(MapWanted.Out);
    Map.Decay.Bind(Root.Decay);
    Map.Response.Bind(Response.Response);
    Map.Frame.Bind(FrameKey.Key);
    Map.Photons.Bind(MapPhotons.Out);
    // Shown takes the quick lifetime, the fit map and the phasor map together with Mode.
    Shown.Quick.Bind(Lifetime.Lifetime);
    Shown.Map.Bind(Map.Map);
    Shown.Phasors.Bind(PhasorMap.Map);
    Shown.Mode.Bind(Mode.Out);
    OrientMap.Map.Bind(Map.Map);
    OrientMap.Orientation.Bind(Orientation.Out);
    // Phasor chain: moments, then calibration from moments and fit inputs, then the map, which
    // feeds the line, density and orientation nodes.
    PhasorMoments.Sorted.Bind(Sort.Sorted);
    PhasorMoments.Decay.Bind(Decay.Decay);
    PhasorMoments.Model.Bind(Model.Out);
    PhasorMoments.DtRange.Bind(DtRange.Out);
    PhasorMoments.Settings.Bind(PhasorSettings.Out);
    PhasorMoments.Quick.Bind(QuickPicture.Picture);
    PhasorMoments.Recording.Bind(Recording.Recording);
    PhasorMoments.Frame.Bind(FrameKey.Key);
    PhasorCalibration.Decay.Bind(Decay.Decay);
    PhasorCalibration.Model.Bind(Model.Out);
    PhasorCalibration.Row.Bind(LiveFit.Row);
    PhasorCalibration.Response.Bind(Response.Response);
    PhasorCalibration.DtRange.Bind(DtRange.Out);
    PhasorCalibration.Moments.Bind(PhasorMoments.Moments);
    PhasorMap.Moments.Bind(PhasorMoments.Moments);
    PhasorMap.Calibration.Bind(PhasorCalibration.Calibration);
    PhasorMap.Row.Bind(LiveFit.Row);
    PhasorMap.Settings.Bind(PhasorSettings.Out);
    PhasorMap.Regions.Bind(RegionMap.Map);
    PhasorMap.Selected.Bind(SelectedRegion);
    PhasorMap.PixelSize.Bind(PixelSize.Out);
    RootPhasor.Root.Bind(Root.Decay);
    RootPhasor.Decay.Bind(Decay.Decay);
    RootPhasor.Moments.Bind(PhasorMoments.Moments);
    RootPhasor.Calibration.Bind(PhasorCalibration.Calibration);
    RootPhasor.Row.Bind(RootRow.Row);
    PhasorLine.Map.Bind(PhasorMap.Map);
    PhasorDensity.Map.Bind(PhasorMap.Map);
    OrientPhasor.Map.Bind(PhasorMap.Map);
    OrientPhasor.Orientation.Bind(Orientation.Out);
    // Only nodes are added; plain Var inputs such as Job, Attempts and ActiveFrame are only bound
    // into them.
    Graph = new GraphBuilder().Add(Reference, PixelSize, TdcChannel,
      Frames, PreviewWindow, Estimator, Display, Orientation, RecordModel, Model, Mode,
      MapWanted, Fitting, Components, EnhanceCountsWanted, EnhanceMapWanted, Enhance, OrientEnhanced,
      EnhanceMap, OrientEnhancedMap, MapPhotons, ResponseReference, DtRange, PhasorSettings,
      Recording, Response, ResponseFloor, Index, Timeline, Frame, FrameKey, Keeper, Photons, Sort,
      Counts, Decay, Preview, Lifetime, PhotonsHistogram, LifetimeHistogram, Orient, OrientLifetime,
      Picture, QuickPicture, Regions, RegionMap, RegionDecays, Root, Spans, Results, RootRow,
      LiveFit, Curve, Irf, Map, Shown, OrientMap, PhasorMoments, PhasorCalibration, PhasorMap,
      RootPhasor, PhasorLine, PhasorDensity, OrientPhasor).Build();
  }

  /// <summary>
  /// Estimates the memo cost of a cached value in bytes; the memo uses it to charge entries against
  /// Budget.
  /// </summary>
  private static long Bytes (object value)
  {
    return value switch
    {
      PhotonImage { Photons: var photons } => 4L * photons.Length,
      EnhancedImage { Values: var values } => 4L * values.Length,
      FitMap { Lifetimes: var lifetimes, Lifetime: var pixels } =>
        8L * lifetimes.Length + 4L * pixels.Length * ((3L * lifetimes.Length) + 2L),
      PhasorMoments { Moments: var moments } => moments.Count * (4L + (16L * moments.Harmonics)),
      _ => 0L
    };
  }

  public void Dispose ()
  {
    // Stops the held-bytes watch.
    _budget.Dispose();
  }
}
