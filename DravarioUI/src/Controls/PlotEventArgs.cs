using System;
using Avalonia;

namespace Dravario.UI.Controls;

/// <summary>
/// A wheel turn over a plot: Delta is the wheel delta, OriginPoint the pointer in pixels and
/// RelativePoint the same as a 0..1 fraction of the surface (Y downwards).
/// </summary>
public class ZoomEventArgs : EventArgs
{
    public Vector Delta { get; init; }
    public Point OriginPoint { get; init; }
    public Point RelativePoint { get; init; }
}

/// <summary>
/// One step of a drag, as the shift of the view: X against the pointer, Y with it (a plot's Y
/// grows upwards). RelativeDelta is Delta as a fraction of the surface size.
/// </summary>
public class PanEventArgs : EventArgs
{
    public Vector Delta { get; init; }
    public Vector RelativeDelta { get; init; }
}

/// <summary>
/// The pointer over a bitmap, or leaving it (Inside false).
/// </summary>
public class BitmapEyedropperEventArgs : EventArgs
{
    public bool Inside { get; init; }
    public Point OriginPoint { get; init; }
    public Point RelativePoint { get; init; }
}
