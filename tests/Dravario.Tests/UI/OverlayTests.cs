/*
 * Checks the plot overlays in headless windows. An XMarkerOverlay dragged on a PlotOverlayCanvas
 * moves by the domain distance under the pointer, fires Committed once on release, and leaves the
 * host plot's range alone. The canvas follows only the overlay list it currently holds. Inside a
 * WorkspaceHost that rebuilds its layout, the canvas still centres each marker by its measured
 * width.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using Dravario.UI.Controls;
using Dravario.UI.Plot;
using Dravario.UI.PlotInteraction;
using Xunit;

namespace Dravario.Tests.UI;

public class OverlayTests
{
    [AvaloniaFact]
    public void DraggingAMarkerMovesItByTheDomainDistanceAndCommitsOnRelease()
    {
        var marker = new XMarkerOverlay("m", 5);
        int commits = 0;
        marker.Committed += _ => commits++;
        var canvas = new PlotOverlayCanvas { XRange = new PlotViewRange(0, 10), Overlays = [marker] };
        // As a plot's scene, over the plot's own pan and zoom.
        var plot = new ResidualPlot { XRange = new PlotViewRange(0, 10), PlotItems = [], ResidualItems = [], Scene = canvas };
        var window = HeadlessApp.Shown(plot);
        var origin = canvas.TranslatePoint(new Point(0, 0), window)!.Value;
        // Half the width is x = 5 on 0..10. One tenth of the width further is one domain unit, so
        // the marker should reach 6.
        var at = origin + new Point(canvas.Bounds.Width / 2, 50);
        var to = at + new Point(canvas.Bounds.Width / 10, 0);

        window.MouseDown(at, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);

        Assert.Equal(6, marker.X, 6);
        Assert.Equal(1, commits);
        // The plot's range is unchanged, so the drag moved the marker rather than panning the
        // plot.
        Assert.Equal(new PlotViewRange(0, 10), plot.XRange);
    }

    [AvaloniaFact]
    public void AReplacedOverlayListNoLongerRebuildsTheCanvas()
    {
        var first = new AvaloniaList<IPlotOverlay> { new XMarkerOverlay("a", 1) };
        var canvas = new PlotOverlayCanvas { XRange = new PlotViewRange(0, 10), Overlays = first };
        var second = new AvaloniaList<IPlotOverlay> { new XRoiOverlay("r", 2, 4) };
        canvas.Overlays = second;
        var shown = canvas.Children.Single();

        first.Add(new XMarkerOverlay("b", 2));
        // Changes to the replaced list must not rebuild the canvas: its one child stays the same
        // object.
        Assert.Same(shown, canvas.Children.Single());

        second.Add(new XMarkerOverlay("c", 3));
        Assert.Equal(2, canvas.Children.Count);
    }

    [AvaloniaFact]
    public void AHostRebuildingItsLayoutPlacesTheRebuiltMarkersByTheirSize()
    {
        // The canvas takes its overlays from the data context, which it loses while the host rebuilds.
        var canvas = new PlotOverlayCanvas { Name = "P", XRange = new PlotViewRange(0, 10) };
        // An empty Binding binds Overlays to the DataContext itself, which here is the list set on
        // the host.
        canvas.Bind(PlotOverlayCanvas.OverlaysProperty, new Binding());
        var host = new WorkspaceHost { DataContext = new AvaloniaList<IPlotOverlay> { new XMarkerOverlay("m", 5) } };
        host.Panels.Add(canvas);
        // The group refers to the canvas by its Name "P".
        host.Layout = new WorkspaceLayout.Group(["P"]);
        HeadlessApp.Shown(host);
        // The same layout again (as after hiding a pane elsewhere): the canvas keeps its size.
        host.Layout = new WorkspaceLayout.Group(["P"]);
        Dispatcher.UIThread.RunJobs();
        var marker = canvas.Children.Single();
        // The marker's centre sits at half the width, which is X = 5 on 0..10. That requires its
        // own width to be known when it is placed.
        Assert.Equal(canvas.Bounds.Width / 2, Canvas.GetLeft(marker) + marker.Bounds.Width / 2, 3);
    }
}
