/*
 * Turns pointer input on a transparent panel into events: the wheel raises Zoom, each move of a
 * left-button drag raises Pan, and other moves raise EyeDrop, with one more marked outside on
 * exit. The drag start point is the only state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Dravario.UI.Controls;

/// <summary>
/// A transparent layer over a plot or bitmap that turns the wheel into Zoom, a left-button drag
/// into Pan and every other pointer move into EyeDrop.
/// </summary>
public class InteractionSurface : Panel
{
    /// <summary>
    /// Where the last Pan step ended; non-null only between a left press and its release or capture
    /// loss.
    /// </summary>
    private Point? _dragFrom;

    public event EventHandler<ZoomEventArgs>? Zoom;
    public event EventHandler<PanEventArgs>? Pan;
    public event EventHandler<BitmapEyedropperEventArgs>? EyeDrop;

    public InteractionSurface()
    {
        Background = Brushes.Transparent;
    }

    /// <summary>
    /// Dividing by at least 1 keeps an unmeasured, zero-size surface from giving infinities; on a
    /// 200x100 surface (50, 25) becomes (0.25, 0.25).
    /// </summary>
    private Point Relative(Point p) => new(p.X / Math.Max(1, Bounds.Width), p.Y / Math.Max(1, Bounds.Height));

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var p = e.GetPosition(this);
        Zoom?.Invoke(this, new ZoomEventArgs { Delta = e.Delta, OriginPoint = p, RelativePoint = Relative(p) });
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragFrom = e.GetPosition(this);
        // Capture keeps the moves and the release coming here when the pointer leaves the surface
        // mid-drag.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        if (_dragFrom is { } from)
        {
            // Dragging from (100, 50) to (110, 40), right and up on screen, gives (-10, -10).
            var delta = new Vector(from.X - p.X, p.Y - from.Y);
            // Moving the start along makes each Pan a step since the last move, not since the
            // press.
            _dragFrom = p;
            Pan?.Invoke(this, new PanEventArgs
            {
                Delta = delta,
                RelativeDelta = new Vector(delta.X / Math.Max(1, Bounds.Width), delta.Y / Math.Max(1, Bounds.Height)),
            });
            return;
        }
        EyeDrop?.Invoke(this, new BitmapEyedropperEventArgs { Inside = true, OriginPoint = p, RelativePoint = Relative(p) });
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragFrom is null) return;
        _dragFrom = null;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragFrom = null;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        var p = e.GetPosition(this);
        EyeDrop?.Invoke(this, new BitmapEyedropperEventArgs { Inside = false, OriginPoint = p, RelativePoint = Relative(p) });
    }
}
