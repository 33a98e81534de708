/*
 * Avalonia control that draws a collection of plot items clipped to its own bounds, optionally
 * forcing one shared X and Y range onto every item. Changing the items or either range schedules a
 * redraw. Render builds copies of the items with the ranges substituted, then passes them and the
 * control's whole-pixel size to DrawPlotItems.
 */
using Avalonia;
using Avalonia.Media;
using Dravario.UI.Plot;
using Dravario.UI.Utils;
using System;
using System.Collections.Generic;

namespace Dravario.UI.Controls;

public class PlotItemsView : Avalonia.Controls.Control
{
    public static readonly StyledProperty<IEnumerable<PlotItem>> PlotItemsProperty =
        AvaloniaProperty.Register<PlotItemsView, IEnumerable<PlotItem>>(nameof(PlotItems), Array.Empty<PlotItem>());

    public static readonly StyledProperty<PlotViewRange?> XRangeProperty = 
        AvaloniaProperty.Register<PlotItemsView, PlotViewRange?>(nameof(XRange));

    public static readonly StyledProperty<PlotViewRange?> YRangeProperty =
        AvaloniaProperty.Register<PlotItemsView, PlotViewRange?>(nameof(YRange));

    static PlotItemsView()
    {
        // Any change to these three properties invalidates the visual so Render runs again;
        // without this, a new range would not redraw.
        Avalonia.Visual.AffectsRender<PlotItemsView>(XRangeProperty, YRangeProperty, PlotItemsProperty);
    }

    public IEnumerable<PlotItem> PlotItems
    {
        get => GetValue(PlotItemsProperty);
        set => SetValue(PlotItemsProperty, value);
    }
    
    public PlotViewRange? XRange
    {
        get => GetValue(XRangeProperty);
        set => SetValue(XRangeProperty, value);
    }

    public PlotViewRange? YRange
    {
        get => GetValue(YRangeProperty);
        set => SetValue(YRangeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        // A transparent fill over the full bounds makes the whole area hit-testable, not only the
        // drawn lines.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        
        // The clip stops strokes outside the bounds from drawing and is removed when Render
        // returns.
        using var state = context.PushClip(new Rect(Bounds.Size));

        var plotItems = new List<PlotItem>();
        // Bound to a plot's nullable item lists, so null draws nothing.
        foreach (var item in PlotItems ?? [])
        {
            // New items are built rather than changing the bound ones, so source items keep their
            // own ranges. When XRange is null, each item's own XRange is used.
            plotItems.Add(new PlotItem
            {
                Color = item.Color,
                Points = item.Points,
                StrokeWidth = item.StrokeWidth,
                Style = item.Style,
                XRange = XRange ?? item.XRange,
                YRange = YRange ?? item.YRange
            });
        }

        // Sizes are floored, so a width of 200.7 gives 200 pixels.
        context.DrawPlotItems(plotItems, new IntSize(
            (int)Math.Floor(Bounds.Width),
            (int)Math.Floor(Bounds.Height)));
    }
}
