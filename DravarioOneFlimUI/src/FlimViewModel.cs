/*
 * Keeps one FLIM document's tab in step with its graph and sends the user's edits back as
 * commands. Each Watch call posts a graph output to the UI thread, where it is cached in a field
 * and the affected panels are redrawn: the picture, the decay plot, the fit spans, the frames, the
 * timeline, the regions, the model inspector and the phasor plot. Edits go through Run, which
 * shows a refused command's message in Said. While values from the graph are being written into
 * bound properties, _showing or _showingModel is set, so the change handlers do not send the same
 * values back as commands. Fit jobs start through FlimFits and report through RunJob and ShowJob.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.Forky;
using Dravario.One.Kernel;
using Dravario.Runtime.Text;
using Dravario.UI.Plot;
using Dravario.UI.PlotInteraction;
using Dravario.UI.Raster;
using Microsoft.Extensions.DependencyInjection;
using ArgbColor = Dravario.Runtime.Colors.ArgbColor;

namespace Dravario.One.Flim.UI;

/// <summary>
/// The FLIM tab over one document: the picture with its levels and tiles, the decay with its fit,
/// the frames and the timeline, read off the document's graph and edited through its commands.
/// </summary>
public sealed partial class FlimViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The workspace built for this view from the settings; CrosshairOn is read from it and written
    /// to it.
    /// </summary>
    private readonly FlimWorkspace _workspace;
    /// <summary>
    /// These fields hold the graph outputs last delivered, so one redraw can combine several of
    /// them: ShowDecay draws the decay, the fit curve and the IRF together.
    /// </summary>
    private PooledDecay? _decay;
    private FitCurve? _curve;
    private double[]? _irf;
    private Timeline? _timeline;
    private ValueList<FrameRow>? _rows;
    private FitSpans? _spans;
    private FlimModel? _model;
    /// <summary>
    /// The full picture and the quick one; ShowPicture shows the quick one whenever it is not null.
    /// </summary>
    private FlimPicture? _full;
    private FlimPicture? _quick;

    public FlimViewModel(Document document, FlimWorkspace workspace)
    {
        // The cast throws for a document whose content is not a FlimAnalysis.
        Document = (Document<FlimAnalysis>)document;
        _workspace = workspace;
        // Whatever the document's loop shows reaches the view on the UI thread.
        Bridge = new UiBridge(document.Loop, a => Dispatcher.UIThread.Post(a));
        // The graph, the commands, the fits and the history all come from the document's own
        // services.
        var services = document.Services;
        Graph = services.GetRequiredService<FlimGraph>();
        Commands = services.GetRequiredService<FlimCommands>();
        Fits = services.GetRequiredService<FlimFits>();
        History = services.GetRequiredService<FlimHistory>();
        // The layers of the decay plot in the order they are listed: the decay, the fit, the IRF
        // and the residuals.
        DecayLayers = [_decayLayer, _fitLayer, _irfLayer, _residualLayer];
        _decayLayer.Follow(true);
        // A click on any layer redraws the decay at once, so a toggled curve appears or disappears
        // straight away.
        foreach (var layer in DecayLayers)
            layer.Clicked += ShowDecay;
        // CrosshairOn is raised again here so that bindings to it update whenever the workspace
        // changes the value.
        _workspace.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FlimWorkspace.CrosshairOn))
                OnPropertyChanged(nameof(CrosshairOn));
        };
        Watch(Document.Content, Show);
        Watch(Graph.Picture.Picture, p => { _full = p; ShowPicture(); });
        Watch(Graph.QuickPicture.Picture, p => { _quick = p; ShowPicture(); });
        Watch(Graph.Root.Decay, d => { _decay = d; ShowDecay(); });
        Watch(Graph.Curve.Curve, c => { _curve = c; ShowDecay(); });
        Watch(Graph.Irf.Curve, c => { _irf = c; ShowDecay(); });
        Watch(Graph.Spans.Spans, s => { _spans = s; ShowSpans(); });
        // A new model redraws the spans, because the second overlay depends on its kind. It also
        // redraws the inspector, and the amplitude toggles, whose count depends on its lifetimes.
        Watch(Graph.Model.Out, m => { _model = m; ShowSpans(); ShowModel(); ShowLayers(); });
        Watch(Graph.Timeline.Timeline, t => { _timeline = t; ShowTimeline(); });
        Watch(Graph.Frame.Rows, r => { _rows = r; ShowFrames(); });
        // A new active frame changes both the picked row and the regions listed for it.
        Watch(Graph.ActiveFrame, _ => { ShowFrames(); ShowRegions(); });
        Watch(Graph.LiveFit.Row, r => { _row = r; ShowModel(); });
        Watch(Graph.Model.Own, o => { _own = o; ShowModel(); });
        // The selected region also changes the scope picker's wording, so the model panel is
        // redrawn too.
        Watch(Graph.SelectedRegion, r => { _region = r; ShowRegions(); ShowModel(); });
        Watch(Fits.Job, ShowJob);
        Watch(Graph.PhasorDensity.Density, ShowDensity);
        Watch(Graph.PhasorMap.Map, m => { _phasors = m; ShowCursors(); });
        Watch(Graph.PhasorLine.Line, l => LineText = l is null ? "" : $"τ₁ {l.Tau1:0.000} ± {l.Tau1Error:0.000} ns, τ₂ {l.Tau2:0.000} ± {l.Tau2Error:0.000} ns ({l.Points} pixels, {l.Verdict})");
        // Both parameter rows report edits to Edited, which tells them apart by reference.
        Beta = new("β", "Background, per channel", Edited);
        Shift = new("Shift, ns", "Shift, ns", Edited);
        // HasLifetimeAnalysis is raised again whenever lifetime rows are added or removed.
        Lifetimes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLifetimeAnalysis));
        // The second argument picks the dialog: false for the photons or the picked amplitude,
        // true for the lifetime.
        PhotonLevels = new FlimLevelsViewModel(this, Graph, false);
        LifetimeLevels = new FlimLevelsViewModel(this, Graph, true);
    }

    public Document<FlimAnalysis> Document { get; }
    public UiBridge Bridge { get; }
    private FlimGraph Graph { get; }
    public FlimCommands Commands { get; }
    public FlimFits Fits { get; }
    public FlimHistory History { get; }

    /// <summary>The levels dialog of the photons or the picked amplitude, and the one of the lifetime.</summary>
    public FlimLevelsViewModel PhotonLevels { get; }
    public FlimLevelsViewModel LifetimeLevels { get; }

    /// <summary>The analysis as last shown.</summary>
    private FlimAnalysis? Analysis { get; set; }

    /// <summary>What the last command or job found wrong; null when it went well.</summary>
    [ObservableProperty]
    private string? _said;

    /// <summary>Runs an edit: a refusal of the commands becomes <see cref="Said"/> instead of a crash.</summary>
    public void Run(Action edit)
    {
        // Said is cleared only after the edit returns. Exceptions of other types still propagate
        // to the caller.
        try
        {
            edit();
            Said = null;
        }
        catch (Exception x) when (x is ArgumentException or InvalidOperationException or IOException or InvalidDataException)
        {
            Said = x.Message;
        }
    }

    /// <summary>A typed number, SI prefixes allowed; NaN where it is none.</summary>
    public static double Number(string typed) => SiNumber.Parse((typed ?? "").AsSpan()) ?? double.NaN;

    /// <summary>
    /// A blank box gives null, so the command gets no limit at all; text that is not a number gives
    /// NaN.
    /// </summary>
    private static double? Optional(string typed) => string.IsNullOrWhiteSpace(typed) ? null : Number(typed);

    /// <summary>
    /// Writes at most three decimals in the current culture: 1.23456 becomes "1.235", and 2 becomes
    /// "2".
    /// </summary>
    private static string Text(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    private void Watch<T>(IReadOnlyVar<T> source, Action<T> shown) => Bridge.Watch(source, shown);

    /// <summary>
    /// Analysis is set even when it is null. The early return then leaves every panel as it was
    /// last drawn.
    /// </summary>
    private void Show(FlimAnalysis analysis)
    {
        Analysis = analysis;
        if (analysis is null)
            return;
        // While _showing is set, writing Mode does not send SetMode back to the commands.
        _showing = true;
        Mode = analysis.Display.Mode;
        Harmonic = analysis.Phasor.Harmonic;
        (PixelSize, TdcChannel) = (analysis.PixelSize.ToString(CultureInfo.CurrentCulture), analysis.TdcChannel.ToString(CultureInfo.CurrentCulture));
        _showing = false;
        // The panels that read Analysis are redrawn after the guard is lifted, because they set
        // _showing themselves.
        ShowLayers();
        ShowFrames();
        ShowSpans();
        ShowRegions();
        ShowCursors();
    }

    /// <summary>
    /// _showing guards the mode, frame and region pickers; _showingModel guards the model
    /// inspector's fields.
    /// </summary>
    private bool _showing, _showingModel;

    public void Dispose() => Bridge.Dispose();

    // ---------- Picture ----------

    public static IReadOnlyList<FlimMode> Modes { get; } = Enum.GetValues<FlimMode>();

    [ObservableProperty]
    private FlimMode _mode;

    /// <summary>
    /// A command is sent only for a change made by the user, but the layers follow every change,
    /// whether it came from the user or from the document.
    /// </summary>
    partial void OnModeChanged(FlimMode value)
    {
        if (!_showing)
            Run(() => Commands.SetMode(value));
        // The layers follow a change of mode; a toggle of the user's holds until the next one.
        var fitted = value is not FlimMode.Intensity;
        _decayLayer.Follow(true);
        _fitLayer.Follow(fitted);
        _residualLayer.Follow(fitted);
        _irfLayer.Follow(fitted);
        ShowLayers();
    }

    /// <summary>The picture shown: the quick one while a drag lasts, the full one otherwise.</summary>
    public FlimPicture? ShownPicture { get; private set; }

    /// <summary>Raised once <see cref="ShownPicture"/> is another.</summary>
    public event Action? PictureShown;

    [ObservableProperty]
    private RasterImage? _shownImage;

    /// <summary>The amplitude tiles, one per component drawn.</summary>
    [ObservableProperty]
    private IReadOnlyList<TileSlot> _tiles = [];

    /// <summary>The amplitude toggles, one per component of the model.</summary>
    [ObservableProperty]
    private IReadOnlyList<AmplitudeLayer> _amplitudeLayers = [];

    /// <summary>The view the levels are about: an amplitude tile's component, or -1 for the photons.</summary>
    [ObservableProperty]
    private int _pickedView = -1;

    /// <summary>
    /// Only the tile whose component equals the picked view is marked as picked; -1 marks none.
    /// </summary>
    partial void OnPickedViewChanged(int value)
    {
        foreach (var tile in Tiles)
            tile.IsPicked = tile.Component == value;
    }

    /// <summary>
    /// Picking the view that is already picked returns to the photons (-1).
    /// </summary>
    [RelayCommand]
    private void PickView(int component) => PickedView = PickedView == component ? -1 : component;

    public bool CrosshairOn
    {
        get => _workspace.CrosshairOn;
        set => _workspace.CrosshairOn = value;
    }

    /// <summary>The picture's pixel under the pointer, or none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HoverText))]
    private (int X, int Y)? _hoveredPixel;

    /// <summary>The lifetime of the pixel under the pointer, ns; NaN where it has none.</summary>
    [ObservableProperty]
    private double _hoveredLifetime = double.NaN;

    /// <summary>
    /// Reads the pixel row by row, at y * Width + x: on an image 256 pixels wide, pixel (3, 2) is
    /// at index 515. Outside the image, or without a lifetime image, the value is NaN. The toolkit
    /// runs this handler before it raises HoverText, so the readout sees the new lifetime.
    /// </summary>
    partial void OnHoveredPixelChanged((int X, int Y)? value)
    {
        var image = ShownPicture?.Lifetime;
        HoveredLifetime = value is (int x, int y) && image is not null && x >= 0 && y >= 0 && x < image.Width && y < image.Height
            ? image.Lifetime[y * image.Width + x]
            : double.NaN;
    }

    /// <summary>The readout of the pixel under the pointer.</summary>
    public string HoverText => HoveredPixel is (int x, int y) && ShownPicture?.Image is { } image
        && x >= 0 && y >= 0 && x < image.Width && y < image.Height
            ? $"x {x}, y {y}: {image.Photons[y * image.Width + x]} photons"
              + (double.IsFinite(HoveredLifetime) ? $", τ {HoveredLifetime:0.00} ns" : "")
            : "";

    /// <summary>
    /// The argument is the direction of the quarter turn: -1 turns left here and 1 turns right
    /// below.
    /// </summary>
    [RelayCommand]
    private void TurnLeft() => Run(() => Commands.RotateOrientation(-1));

    [RelayCommand]
    private void TurnRight() => Run(() => Commands.RotateOrientation(1));

    [RelayCommand]
    private void Mirror() => Run(Commands.MirrorOrientation);

    /// <summary>
    /// The quick picture takes precedence while it exists, so a drag shows it, and the full picture
    /// comes back once the quick one is null.
    /// </summary>
    private void ShowPicture()
    {
        var picture = _quick ?? _full;
        // The same picture object delivered again costs nothing; a new object rebuilds the image
        // and the tiles.
        if (ReferenceEquals(picture, ShownPicture))
            return;
        ShownPicture = picture;
        ShownImage = picture is null ? null : new RasterImage(picture.Pixels, picture.Image.Width, picture.Image.Height);
        // One tile per component the picture drew, named A1, A2 and so on from its component plus
        // one.
        Tiles = picture is null ? [] : [.. picture.Tiles.Select(t => new TileSlot
        {
            Component = t.Component,
            Image = new RasterImage(t.Pixels, picture.Image.Width, picture.Image.Height),
            Name = $"A{t.Component + 1}",
            IsPicked = t.Component == PickedView,
        })];
        // The pick is dropped once its component no longer has a tile, so the levels return to the
        // photons.
        if (PickedView >= 0 && Tiles.All(t => t.Component != PickedView))
            PickedView = -1;
        // ShownPicture has no generated notification, so its change is raised here by hand.
        OnPropertyChanged(nameof(ShownPicture));
        // The hover readout is worked out again, because the same pixel may now be outside the
        // image or have another lifetime.
        OnHoveredPixelChanged(HoveredPixel);
        OnPropertyChanged(nameof(HoverText));
        // The number of components may have changed, so the amplitude toggles are rebuilt.
        ShowLayers();
        PictureShown?.Invoke();
    }

    /// <summary>
    /// Bit k of the mask says whether amplitude k is drawn. There is one toggle per component of
    /// the picture or of the model, whichever is more. With mask 0b101 and three components, A1 and
    /// A3 are on, and clicking A2 sends 0b111.
    /// </summary>
    private void ShowLayers()
    {
        var mask = Analysis?.Display.Amplitudes ?? 0;
        var count = Math.Max(ShownPicture?.Components ?? 0, _model?.Lifetimes.Count ?? 0);
        AmplitudeLayers = [.. Enumerable.Range(0, count).Select(k => new AmplitudeLayer($"A{k + 1}", (mask & 1 << k) != 0,
            new RelayCommand(() => Run(() => Commands.SetAmplitudes(mask ^ 1 << k)))))];
        // ShowLayers runs on every change of mode and picture, so the decay is redrawn from here.
        ShowDecay();
    }

    // ---------- Decay ----------

    private readonly DecayLayer _decayLayer = new("Decay");
    private readonly DecayLayer _fitLayer = new("Fit");
    private readonly DecayLayer _irfLayer = new("IRF");
    private readonly DecayLayer _residualLayer = new("Residuals");

    public IReadOnlyList<DecayLayer> DecayLayers { get; }

    [ObservableProperty]
    private IList<PlotItem> _decayItems = [];

    [ObservableProperty]
    private IList<PlotItem> _residualItems = [];

    [ObservableProperty]
    private PlotViewRange _decayRange = new(0, 1);

    [ObservableProperty]
    private PlotViewRange _countsRange = new(1, 10, true);

    [ObservableProperty]
    private PlotViewRange _residualRange = new(-4, 4);

    /// <summary>The spans' markers on the decay: the background, and the tail or the fit's window.</summary>
    public AvaloniaList<IPlotOverlay> DecayOverlays { get; } = [];

    /// <summary>
    /// The colour string is converted to ArgbColor by an explicit cast.
    /// </summary>
    private static PlotItem Line(IEnumerable<PlotPoint> points, string color, PlotItemStyle style = PlotItemStyle.Polyline) =>
        new() { Points = [.. points], Color = (ArgbColor)color, Style = style };

    /// <summary>
    /// Each value is placed at the middle of its channel, at (i + 0.5) * ns. Values that are not
    /// finite are dropped, so the line joins the points on either side of them.
    /// </summary>
    private static IEnumerable<PlotPoint> Curve(double[] values, double ns) =>
        values.Select((v, i) => new PlotPoint((i + 0.5) * ns, v)).Where(p => double.IsFinite(p.Y));

    private void ShowDecay()
    {
        // Which layers can be toggled is decided before the empty case, so the toggles also follow
        // a decay that is missing.
        _decayLayer.IsAvailable = _decay is not null;
        _fitLayer.IsAvailable = _residualLayer.IsAvailable = _curve is not null;
        _irfLayer.IsAvailable = _irf is not null;
        // Without a decay, or with no channels, both plots are cleared and the ranges keep their
        // last values.
        if (_decay is not { Photons.Length: > 0 } decay)
        {
            DecayItems = ResidualItems = [];
            return;
        }
        // The channel width, converted from picoseconds to nanoseconds, places every point on a
        // time axis.
        var ns = decay.ChannelPicoseconds / 1000;
        List<PlotItem> items = [];
        if (_decayLayer.IsDrawn)
            items.Add(Line(decay.Photons.Select((n, i) => new PlotPoint(i * ns, n)).Append(new(decay.Photons.Length * ns, decay.Photons[^1])),
                "#606060", PlotItemStyle.Stairs));
        if (_fitLayer.IsDrawn && _curve is { } curve)
            items.Add(Line(Curve(curve.Expected, ns), "#D0213A"));
        if (_irfLayer.IsDrawn && _irf is { } irf)
            items.Add(Line(Curve(irf, ns), "#1F77B4"));
        DecayItems = items;
        ResidualItems = _residualLayer.IsDrawn && _curve is { } fit ? [Line(Curve(fit.Residuals, ns), "#D0213A")] : [];
        var end = decay.Photons.Length * ns;
        // The range is written only when its top differs from the end of the decay, so an
        // unchanged range raises no change.
        if (DecayRange.Max != end)
            DecayRange = new(0, end);
        // The counts axis runs from 0.5 to twice the peak, at least 2: a peak of 1000 gives 0.5 to
        // 2000.
        CountsRange = new(0.5, 2.0 * Math.Max(1, decay.Photons.Max()), true);
    }

    /// <summary>
    /// The two span overlays are kept between redraws, so that a new span moves them instead of
    /// replacing them.
    /// </summary>
    private XRoiOverlay? _background, _second;

    /// <summary>
    /// The overlays need both the spans and the model; without either, the markers are removed.
    /// </summary>
    private void ShowSpans()
    {
        if (_spans is not { } spans || _model is not { } model)
        {
            DecayOverlays.Clear();
            _background = _second = null;
            return;
        }
        // The tail kind marks its tail span; every other kind marks its fit window.
        var tail = model.Kind == ModelKind.Tail;
        var second = tail ? spans.Tail : spans.Window;
        // The overlays are rebuilt when they are missing or when the kind has switched between
        // tail and window, which is seen from the second overlay's id.
        if (_background is null || _second is null || _second.Id != (tail ? "tail" : "window"))
        {
            _background = Span("background", spans.Background, "#808080", Commands.SetBackgroundSpan);
            _second = Span(tail ? "tail" : "window", second, "#D0213A", tail ? Commands.SetTailSpan : Commands.SetWindow);
            DecayOverlays.Clear();
            DecayOverlays.AddRange([_background, _second]);
            return;
        }
        // Otherwise only their edges move, and the same overlay objects keep their Committed
        // handlers.
        Place(_background, spans.Background);
        Place(_second, second);
    }

    private static void Place(XRoiOverlay roi, TimeWindow span)
    {
        roi.X0.X = span.From;
        roi.X1.X = span.To;
    }

    private XRoiOverlay Span(string id, TimeWindow span, string color, Action<TimeWindow?> set)
    {
        // The fill prefixes the edge colour with an alpha of 0x30: "#D0213A" becomes "#30D0213A".
        var roi = new XRoiOverlay(id, span.From, span.To) { EdgeColor = color, FillColor = "#30" + color[1..] };
        roi.X0.Color = roi.X1.Color = color;
        // The dropped edges are put in order, and the left one is clamped at zero: edges dropped
        // at 3.2 and -0.4 give the span (0, 3.2).
        roi.Committed += r => Run(() => set(new TimeWindow(Math.Max(0, Math.Min(r.X0.X, r.X1.X)), Math.Max(r.X0.X, r.X1.X))));
        return roi;
    }

    // ---------- Frames ----------

    /// <summary>The frames as rows: name, milliseconds and photons.</summary>
    [ObservableProperty]
    private IReadOnlyList<FrameItem> _frames = [];

    /// <summary>The frame the graph reads.</summary>
    [ObservableProperty]
    private int _pickedFrame;

    /// <summary>
    /// A frame is selected only for a pick made by the user that differs from the graph's active
    /// frame. The edit boxes and the timeline follow every pick.
    /// </summary>
    partial void OnPickedFrameChanged(int value)
    {
        if (!_showing && value >= 0 && value != Graph.ActiveFrame.Value)
            Run(() => Commands.SelectFrame(value));
        if (value >= 0 && value < Frames.Count)
        {
            var frame = Frames[value];
            (FrameName, FrameFrom, FrameTo) = (frame.Name, frame.Start.ToString(CultureInfo.CurrentCulture), frame.Stop.ToString(CultureInfo.CurrentCulture));
        }
        ShowTimeline();
    }

    [ObservableProperty]
    private string _frameName = "";

    [ObservableProperty]
    private string _frameFrom = "";

    [ObservableProperty]
    private string _frameTo = "";

    /// <summary>How long each frame of a split is, ms.</summary>
    [ObservableProperty]
    private string _splitEvery = "";

    /// <summary>
    /// Rounds the typed number to whole milliseconds; SI prefixes are read, so "1.5k" gives 1500.
    /// </summary>
    private long Ms(string typed) => (long)Math.Round(Number(typed));

    /// <summary>
    /// Each row takes its milliseconds and photons from the graph's row at the same index. Without
    /// one, it takes the frame's own start and stop, with a missing stop shown as the start, and 0
    /// photons.
    /// </summary>
    private void ShowFrames()
    {
        if (Analysis is not { } analysis)
            return;
        var frames = analysis.Frames;
        // The list is rebuilt to follow the graph: neither it nor the picked row set again sends a command.
        _showing = true;
        Frames = [.. frames.Select((f, k) => _rows is { } rows && k < rows.Count
            ? new FrameItem(f.Name, rows[k].Start, rows[k].Stop, rows[k].Photons)
            : new FrameItem(f.Name, f.Start, f.Stop ?? f.Start, 0))];
        // The graph's active frame is read before the picked row is reset below.
        var picked = Graph.ActiveFrame.Value;
        // Resetting to -1 first makes the next assignment a change even when the index is the
        // same, so the edit boxes and the timeline are refreshed.
        PickedFrame = -1;
        // The pick is clamped into the list; an empty list gives 0.
        PickedFrame = Math.Clamp(picked, 0, Math.Max(0, frames.Count - 1));
        _showing = false;
    }

    [RelayCommand]
    private void Split() => Run(() => Commands.SplitFrames(Ms(SplitEvery)));

    [RelayCommand]
    private void Whole() => Run(Commands.WholeRecording);

    [RelayCommand]
    private void RenameFrame() => Run(() => Commands.RenameFrame(PickedFrame, FrameName));

    /// <summary>
    /// Moves the picked frame to the milliseconds typed in the From and To boxes.
    /// </summary>
    [RelayCommand]
    private void MoveFrame() => Run(() => Commands.MoveFrame(PickedFrame, Ms(FrameFrom), Ms(FrameTo)));

    /// <summary>Cuts the picked frame in two at the From box's millisecond.</summary>
    [RelayCommand]
    private void CutFrame() => Run(() => Commands.CutFrame(PickedFrame, Ms(FrameFrom)));

    [RelayCommand]
    private void AddFrame() => Run(() => Commands.AddFrame(Ms(FrameFrom), Ms(FrameTo)));

    [RelayCommand]
    private void RemoveFrame() => Run(() => Commands.RemoveFrame(PickedFrame));

    /// <summary>A copy of the picked frame, starting at the From box's millisecond.</summary>
    [RelayCommand]
    private void DuplicateFrame() => Run(() => Commands.DuplicateFrame(PickedFrame, Ms(FrameFrom)));

    // ---------- Timeline ----------

    [ObservableProperty]
    private IList<PlotItem> _timelineItems = [];

    [ObservableProperty]
    private PlotViewRange _timeRange = new(0, 1);

    [ObservableProperty]
    private PlotViewRange _photonsRange = new(0, 1);

    /// <summary>The picked frame's edges on the timeline, dragged to move it.</summary>
    public AvaloniaList<IPlotOverlay> TimelineOverlays { get; } = [];

    private XRoiOverlay? _edges;
    private bool _dragging, _placing;

    /// <summary>
    /// Draws the recording's photons per bin as stairs over seconds, bin k starting at k *
    /// BinSeconds, with a last point repeating the final count.
    /// </summary>
    private void ShowTimeline()
    {
        if (_timeline is not { Counts.Length: > 0 } timeline)
        {
            TimelineItems = [];
            TimelineOverlays.Clear();
            _edges = null;
            return;
        }
        var bin = timeline.BinSeconds;
        TimelineItems = [Line(timeline.Counts.Select((n, k) => new PlotPoint(k * bin, n))
            .Append(new(timeline.Counts.Length * bin, timeline.Counts[^1])), "#606060", PlotItemStyle.Stairs)];
        TimeRange = new(0, timeline.Counts.Length * bin);
        // The photons axis reaches 10 % above the fullest bin, and at least 1.1.
        PhotonsRange = new(0, 1.1 * Math.Max(1, timeline.Counts.Max()));
        // While the user drags the edges, they stay where the pointer holds them; no frame picked
        // means no edges are placed.
        if (_dragging || PickedFrame < 0 || PickedFrame >= Frames.Count)
            return;
        var frame = Frames[PickedFrame];
        if (_edges is null)
        {
            // The frame's milliseconds become seconds on the timeline's axis.
            _edges = new XRoiOverlay("frame", frame.Start / 1000.0, frame.Stop / 1000.0) { FillColor = "#20E52721" };
            _edges.Changed += r =>
            {
                // Moves made from the code below are not drags, so they send no command.
                if (_placing)
                    return;
                // Each move of the edges sends DragFrame, and releasing them sends DropFrame;
                // _dragging keeps redraws in between from placing the edges.
                _dragging = true;
                var (from, to) = Edges(r);
                Run(() => Commands.DragFrame(PickedFrame, from, to));
            };
            _edges.Committed += r =>
            {
                _dragging = false;
                var (from, to) = Edges(r);
                Run(() => Commands.DropFrame(PickedFrame, from, to));
            };
            TimelineOverlays.Add(_edges);
            return;
        }
        // _placing stays set while the code moves the edges, so the Changed handler ignores those
        // moves.
        _placing = true;
        _edges.X0.X = frame.Start / 1000.0;
        _edges.X1.X = frame.Stop / 1000.0;
        _placing = false;
    }

    /// <summary>
    /// Converts seconds to rounded milliseconds, puts the edges in order and clamps the first at
    /// zero: 1.2346 s and 0.5004 s give (500, 1235).
    /// </summary>
    private static (long From, long To) Edges(XRoiOverlay roi)
    {
        var (a, b) = (Math.Round(roi.X0.X * 1000), Math.Round(roi.X1.X * 1000));
        return ((long)Math.Max(0, Math.Min(a, b)), (long)Math.Max(a, b));
    }

    // ---------- Inspector: the model ----------

    private ResultRow? _row;
    /// <summary>
    /// Whether the picked root has its own model, and the selected region, -1 being the whole
    /// frame.
    /// </summary>
    private bool _own;
    private int _region = -1;

    public static IReadOnlyList<ModelKind> ModelKinds { get; } = Enum.GetValues<ModelKind>();

    [ObservableProperty]
    private ModelKind _modelKind;

    /// <summary>
    /// A change of kind from the graph, written while _showingModel is set, is not sent back.
    /// </summary>
    partial void OnModelKindChanged(ModelKind value)
    {
        if (!_showingModel)
            Run(() => Commands.SetModelKind(value));
    }

    /// <summary>Whose model the picked root is fitted with: 0 the shared one, 1 its own.</summary>
    [ObservableProperty]
    private int _modelScope;

    /// <summary>
    /// Index 0 is the shared model and 1 the root's own; a negative index sends nothing.
    /// </summary>
    partial void OnModelScopeChanged(int value)
    {
        if (!_showingModel && value >= 0)
            Run(() => Commands.SetOwnModel(value == 1));
    }

    /// <summary>What the scope picker offers: the shared model, or this frame's or region's own.</summary>
    public IReadOnlyList<string> ModelScopes => ["Shared by every root", _region >= 0 ? "This region's own" : "This frame's own"];

    [RelayCommand]
    private void ApplyModelToAll() => Run(Commands.ApplyModelToAll);

    /// <summary>The spans as "from-to" in ns; empty when the decay's own are taken.</summary>
    [ObservableProperty]
    private string _backgroundText = "";

    [ObservableProperty]
    private string _tailText = "";

    [ObservableProperty]
    private string _windowText = "";

    /// <summary>
    /// A span of (0.5, 3) reads "0.5-3"; no span reads as an empty string.
    /// </summary>
    private static string SpanText(TimeWindow? span) => span is { } w ? $"{Text(w.From)}-{Text(w.To)}" : "";

    /// <summary>
    /// A blank box means the default span (null). Otherwise the text is split at a hyphen or an en
    /// dash and must give exactly two parts, so text with a minus sign gives more parts and is
    /// refused.
    /// </summary>
    private static TimeWindow? Span(string typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
            return null;
        var ends = typed.Split('-', '–');
        return ends.Length == 2 ? new TimeWindow(Number(ends[0]), Number(ends[1])) : throw new ArgumentException($"a span of '{typed}': type from-to, ns");
    }

    [RelayCommand]
    private void SetBackground(string typed) => Run(() => Commands.SetBackgroundSpan(Span(typed)));

    [RelayCommand]
    private void SetTail(string typed) => Run(() => Commands.SetTailSpan(Span(typed)));

    [RelayCommand]
    private void SetWindow(string typed) => Run(() => Commands.SetWindow(Span(typed)));

    /// <summary>The kind's spans and the preview's window back to the decay's own.</summary>
    [RelayCommand]
    private void DefaultSpans() => Run(() =>
    {
        // All four commands run inside one Run, so the first one refused stops the rest, and its
        // message is shown.
        Commands.SetBackgroundSpan(null);
        Commands.SetTailSpan(null);
        Commands.SetWindow(null);
        Commands.SetPreviewWindow(null);
    });

    /// <summary>The lifetimes of the model, each with its fit.</summary>
    public System.Collections.ObjectModel.ObservableCollection<LifetimeRow> Lifetimes { get; } = [];

    /// <summary>Whether the lifetime rows speak of a model: the picked root has one.</summary>
    public bool HasLifetimeAnalysis => _model is not null;

    public FitParameterRow Beta { get; }
    public FitParameterRow Shift { get; }

    /// <summary>What the picked root's fit said: its deviance per degree and its verdict.</summary>
    [ObservableProperty]
    private string _fitText = "";

    [RelayCommand]
    private void AddLifetime()
    {
        // No row is added once the model holds FlimModel.MaxLifetimes lifetimes.
        if (Lifetimes.Count >= FlimModel.MaxLifetimes)
            return;
        // The last guess that is a finite number, or 0 when there is none.
        var last = Lifetimes.Select(r => Number(r.Guess)).LastOrDefault(double.IsFinite);
        // Each new lifetime doubles the last one, with limits from a tenth to ten times its guess:
        // after 1.5, the new row gets 3 with limits 0.3 to 30; without a guess, it gets 1 with 0.1
        // to 10.
        var guess = last > 0 ? 2 * last : 1;
        var row = Row(Text(guess), "");
        (row.Min, row.Max) = (Text(guess / 10), Text(guess * 10));
        Lifetimes.Add(row);
        CommitLifetimes();
    }

    private LifetimeRow Row(string guess, string fitted)
    {
        // Removing a row also commits the rows that are left.
        var row = new LifetimeRow(r => { Lifetimes.Remove(r); CommitLifetimes(); }) { Guess = guess, Fitted = fitted };
        row.PropertyChanged += (_, e) =>
        {
            // Only the guess, the limits and the hold commit the row; writing Fitted or Share does
            // not.
            if (!_showingModel && e.PropertyName is nameof(LifetimeRow.Guess) or nameof(LifetimeRow.Min) or nameof(LifetimeRow.Max) or nameof(LifetimeRow.Held))
                CommitLifetimes();
        };
        return row;
    }

    /// <summary>The rows as the model's guesses; a blank limit is a tenth or ten times the guess.</summary>
    private void CommitLifetimes() => Run(() => Commands.SetLifetimes([.. Lifetimes.Select(r =>
    {
        var guess = Number(r.Guess);
        // A guess of 2 with both limits blank gives the range 0.2 to 20.
        return new LifetimeGuess(guess, Optional(r.Min) ?? guess / 10, Optional(r.Max) ?? guess * 10, r.Held);
    })]));

    private void Edited(FitParameterRow row, ParameterEdit edit)
    {
        if (_showingModel)
            return;
        // A blank guess clears the parameter (null); blank limits are sent as none.
        ParameterGuess? guess = string.IsNullOrWhiteSpace(row.Guess) ? null
            : new ParameterGuess(Number(row.Guess), row.Held, Optional(row.Min), Optional(row.Max));
        Run(() =>
        {
            if (row == Beta)
                Commands.SetBeta(guess);
            else
                Commands.SetShift(guess);
        });
    }

    /// <summary>Where Find IRF takes the IRF from: 0 the decay's tail, 1 the IRF loaded.</summary>
    [ObservableProperty]
    private int _irfSource;

    public static IReadOnlyList<string> IrfSources { get; } = ["From the decay", "From the loaded IRF"];

    [ObservableProperty]
    private bool _spectrumOn;

    /// <summary>
    /// Turning the spectrum on keeps the model's own grid, or SpectrumGrid.Default without one;
    /// turning it off sends null.
    /// </summary>
    partial void OnSpectrumOnChanged(bool value)
    {
        if (!_showingModel)
            Run(() => Commands.SetSpectrum(value ? _model?.Spectrum ?? SpectrumGrid.Default : null));
    }

    [ObservableProperty]
    private string _spectrumFirst = "";

    [ObservableProperty]
    private string _spectrumLast = "";

    [ObservableProperty]
    private string _spectrumCount = "";

    [RelayCommand]
    private void SetSpectrumFirst(string typed) => Run(() => Commands.SetSpectrumFirst(Number(typed)));

    [RelayCommand]
    private void SetSpectrumLast(string typed) => Run(() => Commands.SetSpectrumLast(Number(typed)));

    /// <summary>
    /// The cast drops the fraction: "12.9" gives 12 points.
    /// </summary>
    [RelayCommand]
    private void SetSpectrumCount(string typed) => Run(() => Commands.SetSpectrumCount((int)Number(typed)));

    [ObservableProperty]
    private string _pixelSize = "";

    [ObservableProperty]
    private string _tdcChannel = "";

    [RelayCommand]
    private void SetPixelSize(string typed) => Run(() => Commands.SetPixelSize((int)Number(typed)));

    [RelayCommand]
    private void SetTdcChannel(string typed) => Run(() => Commands.SetTdcChannel((int)Number(typed)));

    /// <summary>
    /// HasLifetimeAnalysis is raised even without a model, so the panel can hide.
    /// </summary>
    private void ShowModel()
    {
        OnPropertyChanged(nameof(HasLifetimeAnalysis));
        if (_model is not { } model)
            return;
        _showingModel = true;
        // The finally block clears the guard even if a setter throws, so later edits are not
        // silently dropped.
        try
        {
            ModelKind = model.Kind;
            // The wording of the scope picker depends on the selected region, so it is raised
            // before the scope is written.
            OnPropertyChanged(nameof(ModelScopes));
            ModelScope = _own ? 1 : 0;
            (BackgroundText, TailText, WindowText) = (SpanText(model.Background), SpanText(model.Tail), SpanText(model.Window));
            // A stale fit shows no numbers: the fitted column, the parameters' fits and the
            // verdict stay blank.
            var result = _row is { Stale: false } picked ? picked.Result : null;
            var components = result?.Components ?? [];
            // There is one row per guess or per fitted component, whichever is more: two guesses
            // and three components give three rows, the third with a blank guess.
            var count = Math.Max(model.Lifetimes.Count, components.Count);
            // Rows are trimmed or added at the end, so the rows that stay keep their handlers.
            while (Lifetimes.Count > count)
                Lifetimes.RemoveAt(Lifetimes.Count - 1);
            while (Lifetimes.Count < count)
                Lifetimes.Add(Row("", ""));
            for (int k = 0; k < count; k++)
            {
                var row = Lifetimes[k];
                if (k < model.Lifetimes.Count)
                {
                    var guess = model.Lifetimes[k];
                    (row.Guess, row.Min, row.Max, row.Held) = (Text(guess.Guess), Text(guess.Min), Text(guess.Max), guess.Held);
                }
                var fit = k < components.Count ? components[k] : (FitComponent?)null;
                row.Fitted = fit is { } c ? $"{c.Lifetime:0.000} ± {c.LifetimeError:0.000} ns" : "";
                // The share is shown in percent: a fraction of 0.345 shows "34.5 %".
                row.Share = fit is { } f ? $"{100 * f.Fraction:0.#} %" : "";
            }
            Beta.Show(model.Beta?.Guess, model.Beta?.Held ?? false, model.Beta?.Min, model.Beta?.Max, 1, result is not null);
            Beta.Fitted = result is null ? "" : $"{result.Background:0.###} ± {result.BackgroundError:0.###}";
            // With the tail kind, the shift's last flag is false even when a fit exists.
            Shift.Show(model.Shift?.Guess, model.Shift?.Held ?? false, model.Shift?.Min, model.Shift?.Max, 1, result is not null && model.Kind != ModelKind.Tail);
            Shift.Fitted = result is null ? "" : $"{result.Shift:0.###} ± {result.ShiftError:0.###}";
            FitText = result is null ? "" : $"{result.DeviancePerDegree:0.###} D/ν, {result.Verdict}";
            // Written under the guard, so OnSpectrumOnChanged sends no command.
            SpectrumOn = model.Spectrum is not null;
            if (model.Spectrum is { } grid)
                (SpectrumFirst, SpectrumLast, SpectrumCount) = (Text(grid.First), Text(grid.Last), grid.Count.ToString(CultureInfo.CurrentCulture));
        }
        finally
        {
            _showingModel = false;
        }
    }

    // ---------- Jobs ----------

    /// <summary>The job in flight: its progress, or what it said last.</summary>
    [ObservableProperty]
    private string _jobText = "";

    [ObservableProperty]
    private bool _jobRunning;

    /// <summary>
    /// A running job shows, for example, "3 of 10…"; a finished one shows what it said, or nothing.
    /// </summary>
    private void ShowJob(FitJob job)
    {
        JobRunning = job?.Running ?? false;
        JobText = job is null ? "" : job.Running ? $"{job.Done} of {job.Total}…" : job.Said ?? "";
    }

    /// <summary>Starts a job; a refusal, the licence's included, is said.</summary>
    public async Task RunJob(Func<Task<FitJob>> start)
    {
        try
        {
            Said = (await start()).Said;
        }
        catch (Exception x) when (x is InvalidOperationException or ArgumentException)
        {
            Said = x.Message;
        }
    }

    [RelayCommand]
    private Task FitPicked() => RunJob(Fits.FitActive);

    /// <summary>
    /// Index 1 takes the IRF from the loaded one; 0 takes it from the decay.
    /// </summary>
    [RelayCommand]
    private Task FindIrf() => RunJob(() => Fits.FindIrf(IrfSource == 1));

    [RelayCommand]
    private Task FindLifetimes() => RunJob(Fits.FindLifetimes);

    [RelayCommand]
    private Task GuessRange() => RunJob(Fits.GuessDtRange);

    [RelayCommand]
    private void Stop() => Fits.Stop();

    // ---------- Regions ----------

    /// <summary>The regions of the picked frame; the first row is the whole frame.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _regions = [];

    [ObservableProperty]
    private int _pickedRegion;

    /// <summary>
    /// Row 0 is the whole frame, which the commands see as region -1; row k is region k - 1.
    /// </summary>
    partial void OnPickedRegionChanged(int value)
    {
        if (!_showing && value >= 0 && value - 1 != Graph.SelectedRegion.Value)
            Run(() => Commands.SelectRegion(value - 1));
        // The name box is blank for the whole frame.
        RegionName = value > 0 && value < Regions.Count ? Regions[value] : "";
    }

    [ObservableProperty]
    private string _regionName = "";

    /// <summary>What a drag on the picture draws: nothing, or a region of a shape.</summary>
    [ObservableProperty]
    private int _drawing;

    /// <summary>
    /// Draw sends Drawing - 1 as the RegionShape, so index 1 gives the shape value 0, and Pick (0)
    /// is not a shape.
    /// </summary>
    public static IReadOnlyList<string> DrawingTools { get; } = ["Pick", "Rectangle", "Ellipse", "Polygon"];

    /// <summary>The outlines of the picked frame's regions, as the picture draws them.</summary>
    public IReadOnlyList<RegionOutline> Outlines => Analysis is { } a && PickedFrame >= 0 && PickedFrame < a.Frames.Count
        ? [.. a.Frames[PickedFrame].Regions.Select(r => r.Outline)]
        : [];

    private void ShowRegions()
    {
        var names = Analysis is { } a && PickedFrame >= 0 && PickedFrame < a.Frames.Count ? a.Frames[PickedFrame].Regions.Select(r => r.Name) : [];
        _showing = true;
        Regions = ["Whole frame", .. names];
        PickedRegion = -1;
        // The graph's selected region plus one, clamped to the list, so -1 picks the "Whole frame"
        // row.
        PickedRegion = Math.Clamp(Graph.SelectedRegion.Value + 1, 0, Regions.Count - 1);
        _showing = false;
        // The outlines depend on the picked frame, so the picture is told to read them again.
        OnPropertyChanged(nameof(Outlines));
    }

    /// <summary>The detector grid the picture is drawn on, and its turn.</summary>
    internal (PixelGrid Grid, Orientation Way)? Grid => Graph.Recording.Recording.Value is { } recording && Analysis is { } analysis
        ? (new PixelGrid(recording.Positions, analysis.PixelSize), analysis.Display.Orientation)
        : null;

    /// <summary>Draws a region of the picked tool's shape through the detector points given.</summary>
    public void Draw(IReadOnlyList<DetectorPoint> points) => Run(() => Commands.AddRegion(RegionOutline.Of((RegionShape)(Drawing - 1), points)));

    /// <summary>
    /// Row 0 sends region -1 here and in RemoveRegion.
    /// </summary>
    [RelayCommand]
    private void RenameRegion() => Run(() => Commands.RenameRegion(PickedRegion - 1, RegionName));

    [RelayCommand]
    private void RemoveRegion() => Run(() => Commands.RemoveRegion(PickedRegion - 1));

    /// <summary>The picked frame's regions copied to every other frame.</summary>
    [RelayCommand]
    private void CopyRegions() => Run(Commands.CopyRegions);

    // ---------- Phasor ----------

    private PhasorMap? _phasors;

    [ObservableProperty]
    private RasterImage? _density;

    [ObservableProperty]
    private int _harmonic = 1;

    [RelayCommand]
    private void HarmonicUp() => Run(() => Commands.StepPhasorHarmonic(1));

    [RelayCommand]
    private void HarmonicDown() => Run(() => Commands.StepPhasorHarmonic(-1));

    [ObservableProperty]
    private string _lineText = "";

    [RelayCommand]
    private void LifetimesFromLine() => Run(Commands.LifetimesFromLine);

    /// <summary>The cursors with their means, as the cursor table's rows.</summary>
    [ObservableProperty]
    private IReadOnlyList<CursorItem> _cursors = [];

    [ObservableProperty]
    private int _pickedCursor = -1;

    /// <summary>The swatches a cursor can be painted with.</summary>
    public static IReadOnlyList<CursorSwatch> Swatches { get; } = [.. PhasorCursor.Colors.Select(c =>
    {
        // The alpha of the colour is dropped: only red, green and blue go into the hex text.
        var hex = $"#{c.Red:x2}{c.Green:x2}{c.Blue:x2}";
        return new CursorSwatch(hex, new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(hex)));
    })];

    private PhasorDensity? _cloud;

    private void ShowDensity(PhasorDensity? density)
    {
        _cloud = density;
        if (density is null)
        {
            Density = null;
            return;
        }
        // The grey level is scaled by the logarithm of the densest count, so faint cells still
        // show.
        var most = Math.Log(1 + density.Counts.Max());
        var pixels = new ArgbColor[density.Width * density.Height];
        for (int y = 0; y < density.Height; y++)
        for (int x = 0; x < density.Width; x++)
        {
            // Rows run up the S axis; the picture's run down.
            var c = density.Counts[y * density.Width + x];
            // An empty cell is white (255) and the densest is 55. With a peak of 100, a cell
            // holding 10 gets 255 - 200 * ln 11 / ln 101, which is about 151.
            var level = c > 0 ? (int)(255 - 200 * Math.Log(1 + c) / most) : 255;
            // Flips the rows, so that S rises up the image.
            pixels[(density.Height - 1 - y) * density.Width + x] = new ArgbColor(level, level, level);
        }
        Density = new RasterImage(pixels, density.Width, density.Height);
    }

    private void ShowCursors()
    {
        var cursors = Analysis?.Phasor.Cursors ?? [];
        // The table lets its pick go with its rows; a new cursor is picked, an old pick kept.
        var picked = PickedCursor;
        // More cursors than rows means one was added; a new table then picks the last cursor.
        var added = cursors.Count > Cursors.Count;
        // Each cursor's mean is matched by name; a cursor without a match gets no mean.
        Cursors = [.. cursors.Select((c, k) => new CursorItem(this, k, c, _phasors?.Cursors.FirstOrDefault(m => m.Name == c.Name)))];
        // Otherwise the old pick is kept, clamped to the rows; an empty table gives -1.
        PickedCursor = added ? cursors.Count - 1 : Math.Min(picked, cursors.Count - 1);
        OnPropertyChanged(nameof(CursorOutlines));
    }

    /// <summary>The cursors' outlines in (G, S), and their colours.</summary>
    public IReadOnlyList<(RegionOutline Outline, ArgbColor Tint)> CursorOutlines =>
        [.. (Analysis?.Phasor.Cursors ?? []).Select((c, k) => (c.Outline, c.Tint(k)))];

    /// <summary>A cursor at the middle of the cloud, or of the half circle.</summary>
    [RelayCommand]
    private void AddCursor()
    {
        // At the densest cell of the cloud, or on the half circle while there is none.
        var (g, s) = (0.5, 0.45);
        if (_cloud is { } density && density.Counts.Max() > 0)
        {
            // The first densest cell. G and S are taken at its middle: GMin + (column + 0.5) *
            // Pitch, and SMin + (row + 0.5) * Pitch.
            var most = Array.IndexOf(density.Counts, density.Counts.Max());
            (g, s) = (PhasorDensityBot.GMin + (most % density.Width + 0.5) * PhasorDensityBot.Pitch, PhasorDensityBot.SMin + (most / density.Width + 0.5) * PhasorDensityBot.Pitch);
        }
        // The new cursor is an ellipse in the square that runs 0.05 on either side of the point.
        Run(() => Commands.AddPhasorCursor(RegionOutline.Of(RegionShape.Ellipse, [new(g - 0.05, s - 0.05), new(g + 0.05, s + 0.05)])));
    }

    public void MoveCursor(int index, RegionOutline outline) => Run(() => Commands.SetPhasorCursor(index, outline));

    [RelayCommand]
    private void RemoveCursor() => Run(() => Commands.RemovePhasorCursor(PickedCursor));

    [RelayCommand]
    private void RegionFromCursor() => Run(() => Commands.RegionFromPhasorCursor(PickedCursor));

    [RelayCommand]
    private void StartRename()
    {
        // Nothing happens without a picked row.
        if (PickedCursor >= 0 && PickedCursor < Cursors.Count)
            Cursors[PickedCursor].IsRenaming = true;
    }
}

/// <summary>One frame of the Frames panel: its name, milliseconds and photons.</summary>
public sealed record FrameItem(string Name, long Start, long Stop, long Photons);

/// <summary>One row of the phasor cursors' table: the cursor, its mean, and the swatches it is painted from.</summary>
public sealed partial class CursorItem(FlimViewModel owner, int index, PhasorCursor cursor, PhasorCursorMean? mean) : ObservableObject
{
    public string Name => cursor.Name;
    public string NewName => cursor.Name;

    [ObservableProperty]
    private bool _isRenaming;

    /// <summary>
    /// Each readout is blank when the cursor holds no pixel or has no mean.
    /// </summary>
    public string GText => mean is not { Pixels: > 0 } ? "" : $"G {mean.G:0.000}";
    public string SText => mean is not { Pixels: > 0 } ? "" : $"S {mean.S:0.000}";
    public string LifetimesText => mean is not { Pixels: > 0 } ? "" : $"τφ {mean.TauPhi:0.00} τm {mean.TauM:0.00} ns";

    /// <summary>A cursor holding no pixel shows faint.</summary>
    public double Opacity => mean is { Pixels: > 0 } ? 1 : 0.5;

    /// <summary>
    /// One cell per swatch, sharing the swatches' brushes.
    /// </summary>
    public IReadOnlyList<TableCell> PseudoColors { get; } = [.. FlimViewModel.Swatches.Select(s => new TableCell(s.Hex, s.Brush))];

    /// <summary>Paints the cursor with a swatch's colour.</summary>
    [RelayCommand]
    private void Tint(object hex) => owner.Run(() => owner.Commands.SetPhasorCursorColor(index, ArgbColor.Parse((string)hex)));

    public void Rename(string name)
    {
        // The row leaves renaming before the command runs, so a refused name still closes the
        // editor.
        IsRenaming = false;
        owner.Run(() => owner.Commands.RenamePhasorCursor(index, name));
    }
}
