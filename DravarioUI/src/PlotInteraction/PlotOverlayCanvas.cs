/*
 * Avalonia canvas that draws interactive plot overlays: vertical markers and shaded x-ranges
 * bounded by two markers, placed by mapping their domain X through XRange onto the canvas width.
 * Setting the Overlays list, or changing its contents, rebuilds every child control and subscribes
 * to that list. Changes to bounds, XRange or YRange, and marker movement, only reposition the
 * existing controls. Controls are found by key in _controlsById, and pointer drags change the
 * overlays' X values directly, raising Committed on release. YRange is not used when placing
 * controls.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Dravario.UI.Plot;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Dravario.UI.PlotInteraction
{
    public sealed class PlotOverlayCanvas : Canvas
    {
        public static readonly StyledProperty<AvaloniaList<IPlotOverlay>> OverlaysProperty =
            AvaloniaProperty.Register<PlotOverlayCanvas, AvaloniaList<IPlotOverlay>>(nameof(Overlays));

        public AvaloniaList<IPlotOverlay> Overlays
        {
            get => GetValue(OverlaysProperty);
            set => SetValue(OverlaysProperty, value);
        }

        public static readonly StyledProperty<PlotViewRange?> XRangeProperty =
            AvaloniaProperty.Register<PlotOverlayCanvas, PlotViewRange?>(nameof(XRange));

        public PlotViewRange? XRange
        {
            get => GetValue(XRangeProperty);
            set => SetValue(XRangeProperty, value);
        }

        public static readonly StyledProperty<PlotViewRange?> YRangeProperty =
            AvaloniaProperty.Register<PlotOverlayCanvas, PlotViewRange?>(nameof(YRange));

        public PlotViewRange? YRange
        {
            get => GetValue(YRangeProperty);
            set => SetValue(YRangeProperty, value);
        }

        /// <summary>
        /// Keys are overlay ids, plus the ROI id with ":Fill", ":L" or ":R" for region parts. A
        /// duplicate id overwrites the earlier entry, so only the last control with that id is
        /// positioned.
        /// </summary>
        private readonly Dictionary<string, Control> _controlsById = new();
        /// <summary>
        /// Remembers overlays whose events are already subscribed. Rebuild recreates controls and
        /// would otherwise add another handler on each pass.
        /// </summary>
        private readonly HashSet<XMarkerOverlay> _movedHooked = new();
        private readonly HashSet<XRoiOverlay> _roiHooked = new();
        /// <summary>
        /// The collection whose CollectionChanged is currently subscribed, kept so Rebuild can
        /// unsubscribe it.
        /// </summary>
        private INotifyCollectionChanged? _observed;

        public PlotOverlayCanvas()
        {
            // With a null background, empty areas of the canvas take no part in hit testing.
            // Clipping hides markers whose X maps outside the canvas.
            Background = null;
            ClipToBounds = true;
        }

        /// <summary>
        /// Class handlers are registered once for the type, not once per canvas.
        /// </summary>
        static PlotOverlayCanvas()
        {
            BoundsProperty.Changed.AddClassHandler<PlotOverlayCanvas>((o, _) => o.RepositionAll());
            XRangeProperty.Changed.AddClassHandler<PlotOverlayCanvas>((o, _) => o.RepositionAll());
            YRangeProperty.Changed.AddClassHandler<PlotOverlayCanvas>((o, _) => o.RepositionAll());
            // Replacing the list triggers a rebuild; edits inside the same list arrive through
            // OnCollectionChanged instead.
            OverlaysProperty.Changed.AddClassHandler<PlotOverlayCanvas>((o, _) => o.Rebuild());
        }

        private void Rebuild()
        {
            Children.Clear();
            _controlsById.Clear();

            // The list subscribed last is let go, which is the replaced one after a swap.
            if (_observed != null)
                _observed.CollectionChanged -= OnCollectionChanged;
            _observed = null;

            // A null list leaves the canvas empty and unsubscribed.
            if (Overlays == null) return;

            // subscribe changes
            _observed = Overlays;
            _observed.CollectionChanged += OnCollectionChanged;

            foreach (var o in Overlays)
                AddOverlayControl(o);

            RepositionAll();
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
            => Rebuild(); // simple and robust

        private void AddOverlayControl(IPlotOverlay overlay)
        {
            // Types other than the two known ones get an empty Border that ignores the pointer and
            // is never positioned.
            Control ctrl = overlay switch
            {
                XMarkerOverlay m => CreateMarkerControl(m),
                XRoiOverlay r => CreateRoiControl(r),
                _ => new Border { IsHitTestVisible = false }
            };

            _controlsById[overlay.Id] = ctrl;
            Children.Add(ctrl);
        }

        private double DomainXToScreenX(double xDomain)
        {
            if (!XRange.HasValue) return 0;
            // Width is floored at 1 pixel and truncated to int, so a 0.4-wide canvas maps as 1 and
            // a 300.7-wide one as 300.
            return XRange.Value.MapToScreen((int)Math.Max(1, Bounds.Width)).Map(xDomain); // [0..plotW]
        }

        // ---------- Marker control (verticalline with interactive hitbox) ----------
        private Control CreateMarkerControl(XMarkerOverlay m)
        {
            // A transparent rather than null background makes the whole HitboxPx width catch the
            // pointer, not just the thin stroke and dot. Its height is set later by RepositionAll.
            var hitbox = new Border
            {
                Width = m.HitboxPx,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeWestEast)
            };

            var stroke = new Border
            {
                Width = m.StrokePx,
                Background = Brush.Parse(m.Color),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var dot = new Ellipse
            {
                Width = m.DotPx,
                Height = m.DotPx,
                Fill = Brush.Parse(m.Color),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var grid = new Grid();
            grid.Children.Add(stroke);
            grid.Children.Add(dot);

            hitbox.Child = grid;

            // drag behavior
            AttachMarkerDrag(hitbox, m);

            // update visuals on overlay changes
            if (_movedHooked.Add(m))
                m.Moved += _ => RepositionAll();

            return hitbox;
        }

        private void AttachMarkerDrag(Border hit, XMarkerOverlay m)
        {
            // Drag state lives in these captured locals, one pair per hitbox, so two markers never
            // share it.
            var dragging = false;
            double startValue = 0;

            hit.PointerPressed += (s, e) =>
            {
                var properties = e.GetCurrentPoint(this).Properties;
                // Middle-button presses are ignored and left unhandled.
                if (properties.IsMiddleButtonPressed) { return; }

                dragging = true;
                // Positions are taken relative to the canvas, not the hitbox, so they map across
                // the same width as DomainXToScreenX.
                var p = e.GetPosition(this);
                if (!XRange.HasValue) return;
                var mapper = XRange.Value.MapToDomain((int)Math.Max(1, Bounds.Width));
                startValue = mapper.Map(p.X);
                // Capture keeps PointerMoved and PointerReleased coming to the hitbox after the
                // pointer leaves its narrow width.
                e.Pointer.Capture(hit);
                e.Handled = true;
            };

            hit.PointerReleased += (s, e) =>
            {
                if (!dragging) return;
                dragging = false;

                if (Equals(e.Pointer.Captured, hit))
                    e.Pointer.Capture(null);

                // Moved fires on every step of a drag; Committed fires once here, when the drag
                // ends.
                m.RaiseCommitted();
                e.Handled = true;
            };

            hit.PointerMoved += (s, e) =>
            {
                if (!dragging || !XRange.HasValue) return;
                var p = e.GetPosition(this);
                var mapper = XRange.Value.MapToDomain((int)Math.Max(1, Bounds.Width));
                var x = mapper.Map(p.X);

                // Moving by the change since the last event keeps the grab offset. Pressed at 10.0
                // on a marker at 10.3 and moved to 12.0, the marker goes to 12.3.
                var delta = x - startValue;
                startValue = x;
                m.X += delta; // pure UI drag; your app decides allow/snap
                RepositionAll();

                e.Handled = true;
            };
        }

        // ---------- ROI control (fill + two marker controls) ----------
        private Control CreateRoiControl(XRoiOverlay r)
        {
            // Holds the fill and both edge markers; RepositionAll sets its position and width so
            // the edges sit on the range ends.
            var container = new Canvas { Background = null };
            container.ClipToBounds = true;

            // Fill is mostly visual, but we still need positioning per zoom.
            var fill = new Border
            {
                Background = Brush.Parse(r.FillColor)
            };

            AttachRoiDrag(fill, r);

            // Edges reuse the marker control, so each edge can be dragged on its own and its moves
            // reposition the canvas. These controls are stored only under the ROI's suffixed keys.
            var left = CreateMarkerControl(r.X0);
            var right = CreateMarkerControl(r.X1);

            container.Children.Add(fill);
            container.Children.Add(left);
            container.Children.Add(right);

            _controlsById[r.Id + ":Fill"] = fill;
            _controlsById[r.Id + ":L"] = left;
            _controlsById[r.Id + ":R"] = right;

            if (_roiHooked.Add(r))
            {
                // Edge events are forwarded as region events, so a fill drag, which moves both
                // edges, raises Changed twice per pointer move.
                r.X0.Moved += _ => r.RaiseChanged();
                r.X1.Moved += _ => r.RaiseChanged();

                r.X0.Committed += _ => r.RaiseCommitted();
                r.X1.Committed += _ => r.RaiseCommitted();
            }

            return container;
        }

        private void AttachRoiDrag(Border fill, XRoiOverlay roi)
        {
            var dragging = false;
            double startValue = 0;

            fill.PointerPressed += (s, e) =>
            {
                var properties = e.GetCurrentPoint(this).Properties;
                if (properties.IsMiddleButtonPressed) { return; }

                dragging = true;
                var p = e.GetPosition(this);
                if (!XRange.HasValue) return;
                var mapper = XRange.Value.MapToDomain((int)Math.Max(1, Bounds.Width));
                startValue = mapper.Map(p.X);

                e.Pointer.Capture(fill);
                e.Handled = true;
            };

            fill.PointerReleased += (s, e) =>
            {
                if (!dragging) return;
                dragging = false;

                if (Equals(e.Pointer.Captured, fill))
                    e.Pointer.Capture(null);

                // The region's Committed is raised once, directly; the edges' Committed events do
                // not fire for a fill drag.
                roi.RaiseCommitted();
                e.Handled = true;
            };

            fill.PointerMoved += (s, e) =>
            {
                if (!dragging || !XRange.HasValue) return;
                var p = e.GetPosition(this);
                var mapper = XRange.Value.MapToDomain((int)Math.Max(1, Bounds.Width));
                var x = mapper.Map(p.X);

                var delta = x - startValue;
                startValue = x;
                // Both edges shift by the same delta, so the range keeps its width.
                roi.X0.X += delta; // pure UI drag; your app decides allow/snap
                roi.X1.X += delta; // move all together

                RepositionAll();
                e.Handled = true;
            };
        }

        /// <summary>
        /// Controls made before their first layout were placed with no size; once laid out they are
        /// placed again by the sizes they now have.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var arranged = base.ArrangeOverride(finalSize);
            RepositionAll();
            return arranged;
        }

        // ---------- Screen-space positioning (Canvas.Left/Top) ----------
        private void RepositionAll()
        {
            // Nothing can be placed without a range and a positive height; calls made before the
            // first layout return here.
            if (Overlays == null || !XRange.HasValue) return;

            var plotH = Bounds.Height;
            if (plotH <= 0) return;

            foreach (var o in Overlays)
            {
                if (o is XMarkerOverlay m)
                {
                    if (!_controlsById.TryGetValue(m.Id, out var ctrl)) continue;

                    var sx = DomainXToScreenX(m.X);
                    // Centers the hitbox on the mapped X: at screen x 100, a 14-pixel hitbox
                    // starts at 93.
                    Canvas.SetLeft(ctrl, sx - (ctrl.Bounds.Width / 2.0));
                    Canvas.SetTop(ctrl, 0);
                    ctrl.Height = plotH;
                }
                else if (o is XRoiOverlay r)
                {
                    // Example: ends at screen x 200 and 120 with 14-pixel edges put the container
                    // at 113 with width 94. Inside it the left edge spans 0 to 14, the fill 7 to
                    // 87 and the right edge 80 to 94, so both edge centers land on 120 and 200.
                    var sx0 = DomainXToScreenX(r.X0.X);
                    var sx1 = DomainXToScreenX(r.X1.X);

                    // Min and Abs let X0 lie on either side of X1.
                    var left = Math.Min(sx0, sx1);
                    var w = Math.Abs(sx1 - sx0);

                    var edgeWidthL = 0.0;
                    var edgeWidthR = 0.0;

                    if (_controlsById.TryGetValue(r.Id + ":L", out var l))
                    {
                        edgeWidthL = l.Bounds.Width;
                        // Edge and fill positions are relative to the container, not to this
                        // canvas.
                        Canvas.SetLeft(l, 0);
                        Canvas.SetTop(l, 0);
                        l.Height = plotH;
                    }

                    if (_controlsById.TryGetValue(r.Id + ":R", out var rc))
                    {
                        edgeWidthR = rc.Bounds.Width;
                        Canvas.SetLeft(rc, w);
                        Canvas.SetTop(rc, 0);
                        rc.Height = plotH;
                    }

                    if (_controlsById.TryGetValue(r.Id, out var container))
                    {
                        Canvas.SetLeft(container, left - edgeWidthL * 0.5);
                        Canvas.SetTop(container, 0);
                        container.Width = w + edgeWidthL * 0.5 + edgeWidthR * 0.5;
                        container.Height = plotH;
                    }

                    if (_controlsById.TryGetValue(r.Id + ":Fill", out var f))
                    {
                        Canvas.SetLeft(f, edgeWidthL * 0.5);
                        Canvas.SetTop(f, 0);
                        f.Width = w;
                        f.Height = plotH;
                    }
                }
            }
        }
    }
}
