using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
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
        var window = new Window { Width = 400, Height = 200, Content = canvas };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        window.MouseDown(new Point(203, 100), MouseButton.Left);
        window.MouseMove(new Point(243, 100));
        window.MouseUp(new Point(243, 100), MouseButton.Left);

        Assert.Equal(6, marker.X, 9);
        Assert.Equal(1, commits);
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
        Assert.Same(shown, canvas.Children.Single());

        second.Add(new XMarkerOverlay("c", 3));
        Assert.Equal(2, canvas.Children.Count);
    }
}
