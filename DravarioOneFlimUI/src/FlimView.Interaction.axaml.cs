using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dravario.One.UI;
using Dravario.UI.Controls;
using Dravario.UI.PlotInteraction;
using Point2 = Dravario.Runtime.Geometry.Point2;
using Outline = Dravario.Runtime.Geometry.Polyline;
using ListBox = Avalonia.Controls.ListBox;

namespace Dravario.One.Flim.UI;

using Orientation = Dravario.One.Flim.Orientation;

public partial class FlimView : UserControl, ITabMenus
{
    /// <summary>
    /// Null while the data context is anything other than a FlimViewModel, so every use checks it
    /// first.
    /// </summary>
    private FlimViewModel? Model => DataContext as FlimViewModel;

    public IReadOnlyList<NativeMenuItem> Load { get; }

    public IReadOnlyList<NativeMenuItem> Export => _export;

    public NativeMenuItem Menu { get; }

    public IReadOnlyList<NativeMenuItem> Edit { get; }

    public IReadOnlyList<NativeMenuItem> Help => [Row("FLIM _Keyboard Shortcuts", ShowKeys)];

    /// <summary>The view's shortcuts: the keys, what they do, and the doing.</summary>
    private IReadOnlyList<(string Keys, string What, Action Do)> Shortcuts =>
    [
        ("Ctrl+Z", "Undo", () => Model?.History.Undo()),
        ("Ctrl+Y", "Redo", () => Model?.History.Redo()),
        ("Ctrl+H", "Crosshair on or off", () => _workspace.CrosshairOn = !_workspace.CrosshairOn),
        ("Ctrl+Shift+Left", "Turn the picture left", () => Model?.TurnLeftCommand.Execute(null)),
        ("Ctrl+Shift+Right", "Turn the picture right", () => Model?.TurnRightCommand.Execute(null)),
        ("Ctrl+Shift+R", "Reset the layout", Reset),
        ("Enter", "In a box that has no button: apply what is typed", () => { }),
    ];

    private static NativeMenuItem Row(string header, Action act, string? gesture = null) =>
        new NativeMenuItem(MenuText.Label(header)) { Command = new RelayCommand(act), Gesture = gesture is null ? null : KeyGesture.Parse(gesture) };

    private NativeMenuItem Menus() => new(MenuText.Label("FL_IM"))
    {
        Menu = new NativeMenu
        {
            Items =
            {
                Row("_Crosshair", () => _workspace.CrosshairOn = !_workspace.CrosshairOn, "Ctrl+H"),
                Row("_Swap the decay's column", Swap),
                Row("_Reset the layout", Reset, "Ctrl+Shift+R"),
            },
        },
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A key that a child control already handled is left alone.
        if (e.Handled)
            return;
        foreach (var (keys, _, act) in Shortcuts)
        {
            // Only the Ctrl entries are matched here; the Enter entry is listed for the help
            // window and is handled by OnEnter.
            if (keys.StartsWith("Ctrl") && KeyGesture.Parse(keys).Matches(e))
            {
                act();
                e.Handled = true;
                return;
            }
        }
    }

    private void ShowKeys()
    {
        // A second request brings the open window forward instead of opening another.
        if (_keys is { } open)
        {
            open.Activate();
            return;
        }
        _keys = new KeysWindow("FLIM Keyboard Shortcuts",
            [new KeyGroup("FLIM", [.. Shortcuts.Select(s => new KeyRow(s.Keys, s.What))])]);
        // Clearing the field on close lets the next request open a fresh window.
        _keys.Closed += (_, _) => _keys = null;
        // Owned by the window when the view has one, so it stays above that window.
        if (TopLevel.GetTopLevel(this) is Window owner)
            _keys.Show(owner);
        else
            _keys.Show();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // The shortcuts window closes together with the view.
        _keys?.Close();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (Model is not { } model)
            return;
        // Both charts are rebuilt each time the data context becomes a model.
        PhotonChart.Child = Chart(model.PhotonLevels);
        LifetimeChart.Child = Chart(model.LifetimeLevels);
        model.PropertyChanged += (_, p) =>
            {
                // Each property change redraws only the layer it affects: the crosshair, the
                // picture, or the phasor.
                if (p.PropertyName is nameof(FlimViewModel.HoveredPixel) or nameof(FlimViewModel.CrosshairOn))
                    ShowCrosshair();
                else if (p.PropertyName is nameof(FlimViewModel.ShownImage) or nameof(FlimViewModel.Outlines) or nameof(FlimViewModel.PickedRegion))
                    ShowPicture();
                else if (p.PropertyName is nameof(FlimViewModel.CursorOutlines) or nameof(FlimViewModel.Density) or nameof(FlimViewModel.PickedCursor))
                    ShowPhasor();
            };
    }

    /// <summary>The levels' histogram, with their window on it to drag.</summary>
    private static Plot2DArea Chart(FlimLevelsViewModel levels)
    {
        var window = new XRoiOverlay("window", levels.From, levels.To);
        var overlay = new PlotOverlayCanvas { Overlays = [window] };
        var items = new PlotItemsView();
        var chart = new Plot2DArea
        {
            Width = 320,
            ShowLegend = false,
            Scene = new Panel { Children = { items, overlay } },
            DataContext = levels,
            [!Plot2DArea.XRangeProperty] = new Binding(nameof(FlimLevelsViewModel.Axis)),
        };
        items.Bind(PlotItemsView.PlotItemsProperty, new Binding(nameof(FlimLevelsViewModel.Histogram)));
        // The items and the overlay follow the chart's ranges, so the histogram and the window are
        // drawn on the same axes.
        items.Bind(PlotItemsView.XRangeProperty, new Binding(nameof(Plot2DArea.XRange)) { Source = chart });
        items.Bind(PlotItemsView.YRangeProperty, new Binding(nameof(Plot2DArea.YRange)) { Source = chart });
        overlay.Bind(PlotOverlayCanvas.XRangeProperty, new Binding(nameof(Plot2DArea.XRange)) { Source = chart });
        // This is set while Place moves the window itself, so that move does not come back into
        // the levels as a drag.
        var placing = false;
        void Place()
        {
            placing = true;
            (window.X0.X, window.X1.X) = (levels.From, levels.To);
            placing = false;
            // The tallest bin plus 10% of headroom. For example, a 200 peak gives 0 to 220; with
            // no points the maximum is taken as 1, giving 0 to 1.1.
            chart.YRange = new(0, 1.1 * levels.Histogram.SelectMany(i => i.Points).Select(p => p.Y).DefaultIfEmpty(1).Max());
        }
        levels.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(FlimLevelsViewModel.From) or nameof(FlimLevelsViewModel.To) or nameof(FlimLevelsViewModel.Histogram))
                Place();
        };
        // While the window is dragged, its ends go into the levels; DropWindow follows only when
        // the drag is committed.
        window.Changed += _ =>
        {
            if (placing)
                return;
            (levels.From, levels.To) = (window.X0.X, window.X1.X);
            levels.DragWindow();
        };
        window.Committed += _ => levels.DropWindow();
        // Placed once so the chart shows the current levels before anything changes.
        Place();
        return chart;
    }

    /// <summary>An Enter in a box whose Tag holds a command runs it with what was typed.</summary>
    private void OnEnter(object? sender, KeyEventArgs e)
    {
        // Enter in a cursor's rename box renames the cursor, then the Tag check below still runs.
        if (e.Key == Key.Enter && e.Source is TextBox { DataContext: CursorItem cursor } rename && rename.Classes.Contains("rename"))
        {
            cursor.Rename(rename.Text ?? "");
            e.Handled = true;
        }
        if (e.Key != Key.Enter || e.Source is not TextBox { Tag: System.Windows.Input.ICommand command } box)
            return;
        // A command that takes a double gets the text parsed by FlimViewModel.Number; any other
        // command gets the raw text, or empty when it is null.
        object typed = command is IRelayCommand<double> ? FlimViewModel.Number(box.Text) : box.Text ?? "";
        if (command.CanExecute(typed))
            command.Execute(typed);
        // Enter is marked handled even when the command refuses it.
        e.Handled = true;
    }

    /// <summary>A limit box of a fit parameter left: its limits are taken.</summary>
    private void OnLimitBoxLeft(object? sender, RoutedEventArgs e)
    {
        // Only boxes with the "limit" class in a fit parameter row commit on losing focus.
        if (e.Source is TextBox { DataContext: FitParameterRow row } box && box.Classes.Contains("limit"))
            row.CommitLimits();
    }

    private void Pane(ToggleButton toggle, PaneSide side, string shown)
    {
        // One-way binding: the toggle shows the workspace's state, and clicks reach it through
        // ShowPane instead.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(shown) { Source = _workspace, Mode = BindingMode.OneWay });
        toggle.Click += (_, _) =>
        {
            _workspace.ShowPane(side, toggle.IsChecked == true);
            // A layout with no pane at the side (a swapped one) refuses, and the toggle goes back.
            toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, FlimWorkspace.Pane(_workspace.Layout, side) is { Hidden: false });
        };
    }

    private void Swap()
    {
        // The decay column's width is read only while unswapped and laid out; otherwise the last
        // width held is passed on.
        if (!_swapped && DecayPanel.Bounds.Width > 0)
            _columnWidth = DecayPanel.Bounds.Width;
        var layout = _swapped
            ? FlimWorkspace.Unswapped(_workspace.Layout, _fromBottom)
            : FlimWorkspace.Swapped(_workspace.Layout, out _fromBottom, _columnWidth);
        // Null means the layout cannot be swapped this way, and the swap state stays as it was.
        if (layout is null)
            return;
        _swapped = !_swapped;
        _workspace.Layout = layout;
    }

    private void Reset()
    {
        _workspace.ResetCommand.Execute(null);
        // After a reset, the next Swap swaps instead of unswapping.
        _swapped = false;
    }

    // ---------- The picture under the pointer ----------

    /// <summary>The picture's pixel at <paramref name="at"/>, a point on the shown image.</summary>
    private (int X, int Y)? PixelAt(Point at)
    {
        if (Model?.ShownPicture?.Image is not { } image || Picture.Bounds.Width <= 0 || Picture.Bounds.Height <= 0)
            return null;
        // Scales from the picture's shown size to image pixels. For example, 150 across a 300-wide
        // picture of a 512-wide image gives x 256.
        var (x, y) = ((int)(at.X / Picture.Bounds.Width * image.Width), (int)(at.Y / Picture.Bounds.Height * image.Height));
        // Points past the right or bottom edge give no pixel.
        return x >= 0 && y >= 0 && x < image.Width && y < image.Height ? (x, y) : null;
    }

    private void Hover(Point? at)
    {
        if (Model is { } model)
            model.HoveredPixel = at is { } point ? PixelAt(point) : null;
    }

    private void ShowPicture()
    {
        ShowCrosshair();
        ShowOutlines();
    }

    private readonly Rectangle _across = new() { Height = 1, Fill = Brushes.White, Opacity = 0.7 };
    private readonly Rectangle _down = new() { Width = 1, Fill = Brushes.White, Opacity = 0.7 };

    private void ShowCrosshair()
    {
        // The two lines join the overlay only once, on the first draw.
        if (!PictureOverlay.Children.Contains(_across))
            PictureOverlay.Children.AddRange([_across, _down]);
        var on = Model is { CrosshairOn: true, HoveredPixel: not null, ShownPicture.Image: not null };
        _across.IsVisible = _down.IsVisible = on;
        if (!on)
            return;
        var (px, py) = Model!.HoveredPixel!.Value;
        var image = Model.ShownPicture!.Image;
        var box = Picture.Bounds;
        _across.Width = box.Width;
        Canvas.SetLeft(_across, box.X);
        // The +0.5 centres the line on the pixel. For example, row 10 of a 512-high image shown
        // 256 high sits 5.25 below the box's top.
        Canvas.SetTop(_across, box.Y + (py + 0.5) * box.Height / image.Height);
        _down.Height = box.Height;
        Canvas.SetTop(_down, box.Y);
        Canvas.SetLeft(_down, box.X + (px + 0.5) * box.Width / image.Width);
    }

    // ---------- Files ----------

    private async void LoadIrf()
    {
        // The top level is looked up on first use and then kept.
        if (Model is not { } model || (_top ??= TopLevel.GetTopLevel(this)) is not { } top)
            return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load IRF",
            FileTypeFilter = [new FilePickerFileType("Recordings") { Patterns = ["*.photons"] }],
        });
        // Only the first picked file is used, and only if it has a local path.
        if (files is [var file, ..] && file.TryGetLocalPath() is { } path)
            model.Run(() => model.Commands.SetResponse(path));
    }

    private async void ExportAll()
    {
        if (Model is not { } model || (_top ??= TopLevel.GetTopLevel(this)) is not { } top)
            return;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Export into" });
        if (folders is [var folder, ..] && folder.TryGetLocalPath() is { } path)
            model.Run(() => _ = model.Fits.ExportAll(path));
    }

    // ---------- Regions on the picture ----------

    private readonly List<Control> _outlines = [];
    /// <summary>The points of a region being drawn, in detector positions.</summary>
    private List<DetectorPoint>? _drawn;
    /// <summary>A region picked to move (no anchor) or reshape (an anchor), where the drag began, and its outline then and now.</summary>
    private (int Index, int Anchor, DetectorPoint From, RegionOutline.Path Outline)? _held;
    private RegionOutline.Path? _moved;

    private Point ToScreen(DetectorPoint p, PixelGrid grid, Orientation way)
    {
        // Scene coordinates are fractions of the picture's box, so they are scaled by its size.
        var (x, y) = grid.ToScene(p, way);
        var box = Picture.Bounds;
        return new(box.X + x * box.Width, box.Y + y * box.Height);
    }

    private DetectorPoint? ToDetector(Point at)
    {
        var box = Picture.Bounds;
        // Null when there is no grid or the picture has no size yet.
        return Model?.Grid is var (grid, way) && box.Width > 0 && box.Height > 0
            ? grid.FromScene((at.X - box.X) / box.Width, (at.Y - box.Y) / box.Height, way)
            : null;
    }

    /// <summary>
    /// An anchor of -1 moves every anchor, which moves the whole outline; any other value moves
    /// only that anchor with its handles.
    /// </summary>
    private static RegionOutline.Path Moved(RegionOutline.Path path, double dx, double dy, int anchor = -1)
    {
        DetectorPoint By(DetectorPoint p) => new(p.X + dx, p.Y + dy);
        return new([.. path.Anchors.Select((a, k) => anchor < 0 || k == anchor ? new PathAnchor(By(a.In), By(a.At), By(a.Out)) : a)]);
    }

    private void OnPicturePressed(object? sender, PointerPressedEventArgs e)
    {
        if (Model is not { } model || ToDetector(e.GetPosition(PictureOverlay)) is not { } at)
            return;
        // Drawing 3 places points one at a time; Drawing 1 and 2 drag a box between two corners.
        if (model.Drawing == 3)
        {
            // A polygon takes a point a click, and ends at a double or a right click.
            (_drawn ??= []).Add(at);
            // The ending click's point is added too, and ending needs more than two points; with
            // fewer, clicks keep adding.
            if ((e.ClickCount > 1 || e.GetCurrentPoint(this).Properties.IsRightButtonPressed) && _drawn.Count > 2)
            {
                model.Draw(_drawn);
                _drawn = null;
            }
            ShowOutlines();
            return;
        }
        // A box starts with both corners at the press, and later moves update the second corner.
        if (model.Drawing > 0)
            _drawn = [at, at];
        else if (Picked(model, e.GetPosition(PictureOverlay), at) is { } held)
        {
            _held = held;
            // PickedRegion counts from one, so region k shows as k + 1.
            model.PickedRegion = held.Index + 1;
        }
        else
            return;
        // Capture keeps moves and the release coming to the picture area after the pointer leaves
        // it.
        e.Pointer.Capture(PictureArea);
        e.Handled = true;
    }

    /// <summary>The region under the pointer: near one of its anchors to reshape it, inside it to move it.</summary>
    private (int Index, int Anchor, DetectorPoint From, RegionOutline.Path Outline)? Picked(FlimViewModel model, Point screen, DetectorPoint at)
    {
        if (model.Grid is not var (grid, way))
            return null;
        var outlines = model.Outlines;
        // Searched from the last region down, so where regions overlap, the one drawn on top wins.
        for (int k = outlines.Count - 1; k >= 0; k--)
        {
            if (outlines[k] is not RegionOutline.Path path)
                continue;
            var anchor = path.Anchors.Select((a, i) => (a, i)).FirstOrDefault(p =>
                Point.Distance(ToScreen(p.a.At, grid, way), screen) < 6, (default, -1)).Item2;
            if (anchor >= 0 || Outline.Contains(path.Flatten(), new Point2(at.X, at.Y)))
                return (k, anchor, at, path);
        }
        return null;
    }

    private void OnPictureMoved(PointerEventArgs e)
    {
        if (Model is not { } model || ToDetector(e.GetPosition(PictureOverlay)) is not { } at)
            return;
        // Only box drawings follow the pointer; a polygon changes only on clicks.
        if (_drawn is { } drawn && model.Drawing is 1 or 2)
            drawn[1] = at;
        else if (_held is var (index, anchor, from, path))
        {
            _moved = Moved(path, at.X - from.X, at.Y - from.Y, anchor);
            // Only whole-region moves are sent while dragging; a reshape is shown locally until
            // the release.
            if (anchor < 0)
                model.Run(() => model.Commands.DragRegion(index, _moved));
        }
        else
            return;
        ShowOutlines();
    }

    private void OnPictureReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (Model is not { } model)
            return;
        if (_drawn is [var a, var b] && model.Drawing is 1 or 2)
        {
            _drawn = null;
            // The corners are sorted into minimum and maximum, so a box can be dragged in any
            // direction.
            model.Draw([new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y))]);
        }
        else if (_held is var (index, anchor, _, _) && _moved is { } moved)
        {
            if (anchor < 0)
                model.Run(() => model.Commands.DropRegion(index, moved));
            else
                model.Run(() => model.Commands.ReshapeRegion(index, moved));
        }
        // Cleared even when nothing moved, so a plain click only picks the region.
        _held = null;
        _moved = null;
        ShowOutlines();
    }

    private static Polyline Line(IEnumerable<Point> points, IBrush stroke, double thickness = 1.5) =>
        new() { Points = [.. points], Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false };

    private void ShowOutlines()
    {
        // Only this method's own shapes are removed, so the crosshair lines stay.
        foreach (var shape in _outlines)
            PictureOverlay.Children.Remove(shape);
        _outlines.Clear();
        if (Model is not { } model || model.Grid is not var (grid, way))
            return;
        var outlines = model.Outlines;
        for (int k = 0; k < outlines.Count; k++)
        {
            if (outlines[k] is RegionOutline.Mask { Bits: var bits })
            {
                // A mask shows as its runs of positions, filled.
                var runs = new GeometryGroup();
                bits.Rows((row, from, to) =>
                {
                    // A run covers positions from..to inclusive, so its far corner is at to + 1,
                    // row + 1. Min and Abs allow for an orientation that flips the corners.
                    var (a, b) = (ToScreen(new(from, row), grid, way), ToScreen(new(to + 1, row + 1), grid, way));
                    runs.Children.Add(new RectangleGeometry(new Rect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))));
                });
                _outlines.Add(new Avalonia.Controls.Shapes.Path { Data = runs, Fill = new SolidColorBrush(Colors.Yellow, k == model.PickedRegion - 1 ? 0.5 : 0.3), IsHitTestVisible = false });
                continue;
            }
            // The held region shows its moved outline in place of the model's.
            if ((_held is { Index: var held } && held == k && _moved is { } moved ? moved : outlines[k]) is not RegionOutline.Path path)
                continue;
            var points = path.Flatten().Select(p => ToScreen(new(p.X, p.Y), grid, way)).ToList();
            // Repeating the first point closes the outline.
            points.Add(points[0]);
            _outlines.Add(Line(points, k == model.PickedRegion - 1 ? Brushes.Red : Brushes.Yellow, k == model.PickedRegion - 1 ? 2 : 1.5));
        }
        if (_drawn is { Count: > 0 } drawn)
        {
            IEnumerable<DetectorPoint> shown = drawn;
            // A box with non-zero width and height previews as its shape's outline; otherwise the
            // raw points are drawn.
            if (model.Drawing is 1 or 2 && drawn is [var a, var b] && a.X != b.X && a.Y != b.Y)
                shown = RegionOutline.Of((RegionShape)(model.Drawing - 1),
                    [new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y))])
                    .Flatten().Select(p => new DetectorPoint(p.X, p.Y));
            _outlines.Add(Line(shown.Select(p => ToScreen(p, grid, way)), Brushes.Cyan));
        }
        // Added after the crosshair lines, so outlines draw above them.
        PictureOverlay.Children.AddRange(_outlines);
    }

    // ---------- The phasor plot ----------

    private readonly List<Control> _phasorShapes = [];
    private (int Index, DetectorPoint From, RegionOutline.Path Outline)? _cursorHeld;
    private RegionOutline.Path? _cursorMoved;

    private Point FromPhasor(double g, double s)
    {
        var box = PhasorImage.Bounds;
        // G runs left to right, and S runs upward, with SMax at the top edge.
        return new(box.X + (g - PhasorDensityBot.GMin) / (PhasorDensityBot.GMax - PhasorDensityBot.GMin) * box.Width,
            box.Y + (PhasorDensityBot.SMax - s) / (PhasorDensityBot.SMax - PhasorDensityBot.SMin) * box.Height);
    }

    private DetectorPoint ToPhasor(Point at)
    {
        var box = PhasorImage.Bounds;
        // The inverse of FromPhasor.
        return new(PhasorDensityBot.GMin + (at.X - box.X) / box.Width * (PhasorDensityBot.GMax - PhasorDensityBot.GMin),
            PhasorDensityBot.SMax - (at.Y - box.Y) / box.Height * (PhasorDensityBot.SMax - PhasorDensityBot.SMin));
    }

    private void ShowPhasor()
    {
        PhasorOverlay.Children.Clear();
        _phasorShapes.Clear();
        // Nothing is drawn until the phasor image has a width.
        if (Model is not { } model || PhasorImage.Bounds.Width <= 0)
            return;
        // The universal half circle: the phasors of single lifetimes.
        _phasorShapes.Add(Line(Enumerable.Range(0, 65).Select(k => Math.PI * k / 64).Select(t => FromPhasor((1 + Math.Cos(t)) / 2, Math.Sin(t) / 2)), Brushes.Gray));
        var outlines = model.CursorOutlines;
        for (int k = 0; k < outlines.Count; k++)
        {
            var (outline, tint) = outlines[k];
            if ((_cursorHeld is { Index: var held } && held == k && _cursorMoved is { } moved ? moved : outline) is not RegionOutline.Path path)
                continue;
            var points = path.Flatten().Select(p => FromPhasor(p.X, p.Y)).ToList();
            points.Add(points[0]);
            // The tint is read as an ARGB value; the picked cursor is drawn thicker.
            _phasorShapes.Add(Line(points, new SolidColorBrush(Color.FromUInt32(tint.Value)), k == model.PickedCursor ? 3 : 2));
        }
        PhasorOverlay.Children.AddRange(_phasorShapes);
    }

    private void OnPhasorPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Model is not { } model || PhasorImage.Bounds.Width <= 0)
            return;
        var at = ToPhasor(e.GetPosition(PhasorOverlay));
        var outlines = model.CursorOutlines;
        // Searched from the last cursor down, so the one drawn on top wins.
        for (int k = outlines.Count - 1; k >= 0; k--)
        {
            if (outlines[k].Outline is RegionOutline.Path path && Outline.Contains(path.Flatten(), new Point2(at.X, at.Y)))
            {
                _cursorHeld = (k, at, path);
                // PickedCursor counts from zero, unlike PickedRegion.
                model.PickedCursor = k;
                e.Pointer.Capture(PhasorArea);
                e.Handled = true;
                return;
            }
        }
    }

    private void OnPhasorMoved(object? sender, PointerEventArgs e)
    {
        if (_cursorHeld is not var (_, from, path))
            return;
        var at = ToPhasor(e.GetPosition(PhasorOverlay));
        // No anchor is given, so the whole cursor moves.
        _cursorMoved = Moved(path, at.X - from.X, at.Y - from.Y);
        ShowPhasor();
    }

    private void OnPhasorReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press with no move leaves the cursor where it was.
        if (_cursorHeld is var (index, _, _) && _cursorMoved is { } moved)
            Model?.MoveCursor(index, moved);
        _cursorHeld = null;
        _cursorMoved = null;
        ShowPhasor();
    }
}
