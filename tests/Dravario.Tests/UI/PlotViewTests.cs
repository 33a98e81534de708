/*
 * Renders plot controls in a headless Avalonia window and checks them through pixels and through
 * layout. Drawing is detected by counting strongly red pixels in a captured frame, since every
 * series here is drawn in red. The other tests check the arithmetic of zoom and pan on the X
 * range, the Y auto-range after zooming, the placement of log-axis ticks, grid lines and the
 * legend, and point lists with an odd count or a repeated X.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Dravario.Runtime.Colors;
using Dravario.UI.Controls;
using Dravario.UI.Plot;
using Xunit;

namespace Dravario.Tests.UI;

public class PlotViewTests
{
    /// <summary>
    /// A three-point red series peaking at Y = 4, with "decay" as its legend label.
    /// </summary>
    static List<PlotItem> Peak() =>
        [new PlotItem { Points = [new(0, 0), new(5, 4), new(10, 1)], Color = (ArgbColor)"#FF0000", StrokeWidth = 3, Label = "decay" }];

    /// The red pixels of the window's frame; the frame is drawn on another thread, so a few frames
    /// are tried before an older one counts.
    static int RedPixels(Window window)
    {
        int red = 0;
        // Up to 50 captures are taken 10 ms apart, stopping as soon as a frame has more than 100
        // red pixels; otherwise the last count is returned.
        for (int i = 0; i < 50 && red <= 100; i++)
        {
            red = RedPixels((WriteableBitmap)window.CaptureRenderedFrame()!);
            if (red <= 100) Thread.Sleep(10);
        }
        return red;
    }

    static unsafe int RedPixels(WriteableBitmap frame)
    {
        using var fb = frame.Lock();
        int red = 0;
        // Each pixel is read as a little-endian uint, so red sits in the low byte for Rgba8888 and
        // at bit 16 otherwise, with blue at the other position; green is at bit 8 in both cases.
        int r = fb.Format == Avalonia.Platform.PixelFormat.Rgba8888 ? 0 : 16, b = 16 - r;
        for (int y = 0; y < fb.Size.Height; y++)
        {
            // Rows are reached through RowBytes rather than the width, because a row's stride can
            // be longer than its pixels.
            uint* row = (uint*)((byte*)fb.Address + y * fb.RowBytes);
            for (int x = 0; x < fb.Size.Width; x++)
            {
                uint p = row[x];
                if ((p >> r & 0xFF) > 200 && (p >> 8 & 0xFF) < 60 && (p >> b & 0xFF) < 60) red++;
            }
        }
        return red;
    }

    [AvaloniaFact]
    public void ResidualPlotDrawsItsItemsAndTheWheelAndADragMoveItsXRange()
    {
        var items = Peak();
        var plot = new ResidualPlot { XRange = new PlotViewRange(0, 10), YRange = new PlotViewRange(0, 5), PlotItems = items, ResidualItems = [] };
        var window = HeadlessApp.Shown(plot);
        Assert.Same(items, plot.PlotItems);

        Assert.True(RedPixels(window) > 100);

        var surface = plot.GetVisualDescendants().OfType<InteractionSurface>().First();
        // The pointer sits a quarter of the way across, so rel is 0.25 and the X under it is 0 +
        // 0.25 * 10 = 2.5.
        var origin = surface.TranslatePoint(new Point(0, 0), window)!.Value;
        var at = new Point(origin.X + surface.Bounds.Width / 4, origin.Y + 20);
        double rel = (at.X - origin.X) / surface.Bounds.Width;
        double under = plot.XRange.Min + rel * (plot.XRange.Max - plot.XRange.Min);

        window.MouseWheel(at, new Vector(0, 1));
        // One notch zooms in to nine tenths, about the X under the pointer.
        Assert.Equal(9, plot.XRange.Max - plot.XRange.Min, 9);
        Assert.Equal(under, plot.XRange.Min + rel * 9, 9);

        var zoomed = plot.XRange;
        window.MouseDown(at, MouseButton.Left);
        // A ninth of the width is one unit of the 9-unit range, so 0.25..9.25 becomes -0.75..8.25.
        window.MouseMove(at + new Point(surface.Bounds.Width / 9, 0));
        window.MouseUp(at + new Point(surface.Bounds.Width / 9, 0), MouseButton.Left);
        // Dragging right by a ninth of the width brings one unit of lower X into view.
        Assert.Equal(zoomed.Min - 1, plot.XRange.Min, 6);
        Assert.Equal(zoomed.Max - 1, plot.XRange.Max, 6);
    }

    [AvaloniaFact]
    public void AutoRangeFitsYToThePointsLeftInTheZoomedWindow()
    {
        var plot = new ResidualPlot { XRange = new PlotViewRange(0, 10), EnableAutoRangeY = true };
        plot.PlotItems = Peak();
        plot.ResidualItems = [new PlotItem { Points = [new(0, 9), new(5, -2), new(10, 9)] }];

        // A centred notch turns 0..10 into 0.5..9.5, which drops the points at X = 0 and X = 10.
        plot.OnZoom(null, new ZoomEventArgs { Delta = new Vector(0, 1), RelativePoint = new Point(0.5, 0.5) });

        // Only X = 5 is left inside 0.5..9.5; the bounds are padded by a tenth of themselves.
        Assert.Equal(0.5, plot.XRange.Min, 9);
        Assert.Equal(9.5, plot.XRange.Max, 9);
        // Only Y = 4 remains, so the padding is 0.4 on each side; the residual -2 likewise becomes
        // -2.2..-1.8.
        Assert.Equal(3.6, plot.YRange.Min, 9);
        Assert.Equal(4.4, plot.YRange.Max, 9);
        Assert.Equal(-2.2, plot.YRangeResiduals.Min, 9);
        Assert.Equal(-1.8, plot.YRangeResiduals.Max, 9);

        // With nothing in the window the range falls back to 0..1, padded.
        plot.OnPan(null, new PanEventArgs { RelativeDelta = new Vector(5, 0) });
        Assert.Equal(1.1, plot.YRange.Max, 9);
    }

    [AvaloniaFact]
    public void Plot2DAreaLaysOutAxesGridAndLegendForItsItems()
    {
        var items = Peak();
        var area = new Plot2DArea
        {
            XRange = new PlotViewRange(0, 10),
            YRange = PlotViewRange.Logarithmic(1, 1000),
            PlotItems = items,
            Scene = new PlotItemsView { PlotItems = items, XRange = new PlotViewRange(0, 10), YRange = new PlotViewRange(0, 5) },
        };
        var window = HeadlessApp.Shown(area);

        Assert.True(RedPixels(window) > 100);
        var axes = area.GetVisualDescendants().OfType<Axis>().ToList();
        var vertical = axes.Single(a => a.Orientation == Orientation.Vertical);
        var horizontal = axes.Single(a => a.Orientation == Orientation.Horizontal);
        // Major ticks on the log axis fall on each decade.
        Assert.Equal(new[] { 1.0, 10, 100, 1000 }, vertical.Ticks.Where(t => t.IsMajor).Select(t => t.Domain));
        Assert.True(horizontal.Ticks.Length >= 3);
        Assert.True(vertical.Bounds.Width > 10);
        var lines = area.GetVisualDescendants().OfType<TickLines>().ToList();
        // Equality here compares references, so three TickLines controls share each axis's own
        // tick array.
        Assert.Equal(3, lines.Count(l => l.Ticks == vertical.Ticks));
        Assert.Equal(3, lines.Count(l => l.Ticks == horizontal.Ticks));
        Assert.Contains(area.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "decay");
    }

    [AvaloniaFact]
    public void AnOddPointCountDrawsPairsWithoutReadingPastTheEnd()
    {
        // Three points in Lines style form one pair, (0, 0) to (10, 5), plus a leftover point (5,
        // 5).
        var items = new List<PlotItem> { new() { Points = [new(0, 0), new(10, 5), new(5, 5)], Style = PlotItemStyle.Lines, Color = (ArgbColor)"#FF0000", StrokeWidth = 3 } };
        var view = new PlotItemsView { PlotItems = items, XRange = new PlotViewRange(0, 10), YRange = new PlotViewRange(0, 5) };
        var window = HeadlessApp.Shown(view);

        Assert.True(RedPixels(window) > 100);
    }

    [AvaloniaFact]
    public void ADenseStairsSeriesWhoseFirstTwoSamplesShareAnXStillStepsAcrossThePlot()
    {
        // Samples 0 and 1 both map to X = 0, and X then steps by 1/2000 up to 10 at a constant Y
        // of 2.5.
        var stairs = Enumerable.Range(0, 20001).Select(i => new PlotPoint(Math.Max(0, i - 1) / 2000.0, 2.5)).ToList();
        var items = new List<PlotItem> { new() { Points = stairs, Style = PlotItemStyle.Stairs, Color = (ArgbColor)"#FF0000", StrokeWidth = 3 } };
        var window = HeadlessApp.Shown(new PlotItemsView { PlotItems = items, XRange = new PlotViewRange(0, 10), YRange = new PlotViewRange(0, 5) });

        Assert.True(RedPixels(window) > 100);
    }
}
