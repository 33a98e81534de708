using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dravario.UI.PlotInteraction;
using Avalonia.Threading;
using Dravario.One.Flim;
using Dravario.One.Flim.UI;
using Dravario.One.Kernel;
using Dravario.One.UI;
using Dravario.UI.Themes;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.FlimView;

/// A FLIM document's tab as the program makes it: the kernel, the FLIM modules, the sample recording
/// (Flim.Sample) at 200 photons a millisecond, opened, and the view the registered DocumentView
/// makes of it, shown in a window.
sealed class FlimTab : IDisposable
{
    public const int PerMs = 200;
    readonly FlimDocs.FlimKernel _kernel;
    readonly DravarioTheme _theme = new();
    public readonly Document<FlimAnalysis> Document;
    public readonly Dravario.One.Flim.UI.FlimView View;
    public readonly Window Window;

    public FlimTab(bool licensed = true)
    {
        // The program's application carries the theme the view's toggles are styled from; the tab
        // lends it to the test application while it lives.
        Application.Current!.Styles.Add(_theme);
        _kernel = new FlimDocs.FlimKernel(everything: licensed, view: new FlimUIModule());
        var path = new Flim.Sample(photonsInMs: _ => PerMs).Write(_kernel.Temp.File("cells.photons"));
        Document = (Document<FlimAnalysis>)_kernel.Documents.Open(path, remote: true);
        var make = _kernel.Services.GetServices<DocumentView>().Single(v => v.Of.IsInstanceOfType(Document.Type)).Make;
        View = Assert.IsType<Dravario.One.Flim.UI.FlimView>(make(Document));
        Window = UI.HeadlessApp.Shown(View, 1400, 900);
    }

    public FlimViewModel Model => (FlimViewModel)View.DataContext!;

    /// Runs what the loop posted to the UI thread until the condition holds (twenty seconds at most).
    public static void Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }

    public T Find<T>(Func<T, bool> which) where T : Control => View.GetLogicalDescendants().OfType<T>().First(which);

    public void Dispose()
    {
        Window.Close();
        Model.Dispose();
        _kernel.Dispose();
        Application.Current!.Styles.Remove(_theme);
    }
}

public class FlimViewTests
{
    [AvaloniaFact]
    public void TheRegisteredViewShowsTheRecordingsPicture()
    {
        using var tab = new FlimTab();
        var picture = tab.Find<Image>(i => i.Name == "Picture");
        FlimTab.Until(() => picture.Source is not null);
        // 64 positions in pixels of 8 make a picture of 8 × 8.
        var side = Flim.Sample.Positions / FlimAnalysis.DefaultPixelSize;
        Assert.Equal(new Size(side, side), picture.Source!.Size);
        Assert.Equal((side, side), (tab.Model.ShownPicture!.Image.Width, tab.Model.ShownPicture.Image.Height));
        // The decay and the timeline show it too: one step per channel, one per millisecond.
        FlimTab.Until(() => tab.Model.DecayItems.Count > 0 && tab.Model.TimelineItems.Count > 0);
        Assert.Equal(Flim.Sample.Milliseconds + 1, tab.Model.TimelineItems[0].Points.Count);
    }

    [AvaloniaFact]
    public void AFrameSplitFromTheFramesPanelReachesTheAnalysisAndAPickedRowTheGraph()
    {
        using var tab = new FlimTab();
        FlimTab.Until(() => tab.Model.Frames.Count == 1 && tab.Model.Frames[0].Stop == Flim.Sample.Milliseconds);
        tab.Find<TextBox>(b => b.Watermark == "every, ms").Text = "25";
        var split = tab.Find<Button>(b => b.Content is "Split");
        split.Command!.Execute(split.CommandParameter);
        // Each row shows its frame's photons once the graph has counted them.
        FlimTab.Until(() => tab.Model.Frames.Count == 4 && tab.Model.Frames.All(f => f.Photons == 25 * FlimTab.PerMs));
        Assert.Equal([(0L, 25L), (25L, 50L), (50L, 75L), (75L, 100L)], tab.Document.Content.Value.Frames.Select(f => (f.Start, f.Stop ?? 0)));

        tab.Find<ListBox>(l => l.Name == "FrameList").SelectedIndex = 2;
        FlimTab.Until(() => tab.Document.Services.GetRequiredService<FlimGraph>().Frame.Span.Value is { Index: 2 });
        // A split into frames of no length is refused, and the refusal is shown.
        tab.Model.SplitEvery = "0";
        tab.Model.SplitCommand.Execute(null);
        Assert.NotNull(tab.Model.Said);
        Assert.Equal(4, tab.Document.Content.Value.Frames.Count);
    }

    [AvaloniaFact]
    public void APickMadeThroughTheCommandsStaysTheGraphsOnceTheViewHasSettled()
    {
        using var tab = new FlimTab();
        var graph = tab.Document.Services.GetRequiredService<FlimGraph>();
        // A split needs the recording's millisecond index read.
        FlimTab.Until(() => tab.Model.Frames.Count == 1 && graph.Index.Index.Value is not null);
        tab.Model.Commands.SplitFrames(50);
        tab.Model.Commands.SelectFrame(1);
        tab.Model.Commands.AddRegion(RegionOutline.Of(RegionShape.Rectangle, [new(0, 0), new(32, 32)]));
        // The loop applies the picks before the view has seen any of them.
        Assert.True(SpinWait.SpinUntil(() => graph.SelectedRegion.Value == 0, TimeSpan.FromSeconds(20)));
        // The lists follow the graph: the second frame and its new region are picked, and stay so.
        FlimTab.Until(() => tab.Model.Regions.Count == 2 && tab.Model.PickedFrame == 1);
        var settled = DateTime.UtcNow.AddMilliseconds(500);
        FlimTab.Until(() => DateTime.UtcNow > settled);
        Assert.Equal((1, 0, 1), (graph.ActiveFrame.Value, graph.SelectedRegion.Value, tab.Model.PickedRegion));
    }

    [AvaloniaFact]
    public void ATailMarkerDraggedOnTheDecayBecomesTheModelsTail()
    {
        using var tab = new FlimTab();
        // The decay sets the plot's time range, so the marker is placed once it is drawn.
        FlimTab.Until(() => tab.Model.DecayOverlays.Count == 2 && tab.Model.DecayItems.Count > 0 && tab.Find<Control>(c => c.Name == "DecayPlot").Bounds.Width > 0);
        Dispatcher.UIThread.RunJobs();
        var tail = (XRoiOverlay)tab.Model.DecayOverlays[1];
        var end = tail.X1.X;
        var canvas = tab.Find<Control>(c => c.Name == "DecayPlot").GetVisualDescendants().OfType<PlotOverlayCanvas>().Single();
        var x = canvas.XRange!.Value.MapToScreen((int)canvas.Bounds.Width).Map(end);
        Point At(double dx) => canvas.TranslatePoint(new Point(x + dx, canvas.Bounds.Height / 2), tab.Window)!.Value;
        tab.Window.MouseDown(At(0), MouseButton.Left);
        tab.Window.MouseMove(At(-60));
        tab.Window.MouseUp(At(-60), MouseButton.Left);
        FlimTab.Until(() => tab.Document.Content.Value.Model.Tail is { } set && set.To < end - 1);
    }
}
