using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dravario.UI.PlotInteraction;
using Avalonia.Threading;
using Dravario.D7;
using Dravario.One.Flim;
using Dravario.One.Flim.UI;
using Dravario.One.Kernel;
using Dravario.One.UI;
using Dravario.UI.Themes;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.FlimView;

/// A FLIM document's tab as the program makes it: the kernel, the FLIM modules, a recording the
/// test writes (32 × 32 positions, 100 ms of 200 photons, a 2 ns decay over 256 channels of 50 ps),
/// opened, and the view the registered DocumentView makes of it, shown in a window.
sealed class FlimTab : IDisposable
{
    public const int Positions = 32, Milliseconds = 100, PerMs = 200;
    readonly TempFolder _temp = new();
    readonly DravarioTheme _theme = new();
    readonly ServiceProvider _services;
    public readonly Document<FlimAnalysis> Document;
    public readonly Dravario.One.Flim.UI.FlimView View;
    public readonly Window Window;

    public FlimTab(bool licensed = true)
    {
        // The program's application carries the theme the view's toggles are styled from; the tab
        // lends it to the test application while it lives.
        Application.Current!.Styles.Add(_theme);
        var services = new ServiceCollection();
        services.AddKernel(_temp.File("app"), _temp.File("profiles"), everything: licensed);
        new FlimModule().ConfigureServices(services);
        new FlimUIModule().ConfigureServices(services);
        _services = services.BuildServiceProvider();
        Document = (Document<FlimAnalysis>)_services.GetRequiredService<DocumentList>().Open(Write(_temp.File("cells.photons")), remote: true);
        var make = _services.GetServices<DocumentView>().Single(v => v.Of.IsInstanceOfType(Document.Type)).Make;
        View = Assert.IsType<Dravario.One.Flim.UI.FlimView>(make(Document));
        Window = new Window { Width = 1400, Height = 900, Content = View };
        Window.Show();
    }

    public FlimViewModel Model => (FlimViewModel)View.DataContext!;

    static string Write(string path)
    {
        var random = new Random(5);
        int count = Milliseconds * PerMs;
        ushort[] x = new ushort[count], y = new ushort[count], dt = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            (x[i], y[i]) = ((ushort)random.Next(Positions), (ushort)random.Next(Positions));
            dt[i] = (ushort)Math.Min(255, 40 + (int)(-2.0 * Math.Log(1 - random.NextDouble()) * 20));
        }
        using var w = new D7FileWriter(path);
        foreach (var name in new[] { "x", "y", "dt" })
            w.CreateDataset<ushort>("/photons/" + name);
        w.CreateDataset<ulong>("/photons/ms");
        w["/photons/TacChannel"] = "50";
        w["/photons/TacBits"] = "8";
        w["/photons/PositionBits"] = "5";
        w["FileGuid"] = "0b9e6a52-62f1-4d3c-8d55-3e7f1e0c9a11";
        w["SystemSerialNumber"] = "SN-7";
        w.Append(x, "/photons/x");
        w.Append(y, "/photons/y");
        w.Append(dt, "/photons/dt");
        w.Append(Enumerable.Range(0, Milliseconds).Select(m => (ulong)(m * PerMs)).ToArray(), "/photons/ms");
        return path;
    }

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
        Document.Close();
        _services.Dispose();
        _temp.Dispose();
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
        // 32 positions in pixels of 8 make a picture of 4 × 4.
        var side = FlimTab.Positions / FlimAnalysis.DefaultPixelSize;
        Assert.Equal(new Size(side, side), picture.Source!.Size);
        Assert.Equal((side, side), (tab.Model.ShownPicture!.Image.Width, tab.Model.ShownPicture.Image.Height));
        // The decay and the timeline show it too: one step per channel, one per millisecond.
        FlimTab.Until(() => tab.Model.DecayItems.Count > 0 && tab.Model.TimelineItems.Count > 0);
        Assert.Equal(FlimTab.Milliseconds + 1, tab.Model.TimelineItems[0].Points.Count);
    }

    [AvaloniaFact]
    public void AFrameSplitFromTheFramesPanelReachesTheAnalysisAndAPickedRowTheGraph()
    {
        using var tab = new FlimTab();
        FlimTab.Until(() => tab.Model.Frames.Count == 1 && tab.Model.Frames[0].Stop == FlimTab.Milliseconds);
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
    public void ATailMarkerDraggedOnTheDecayBecomesTheModelsTail()
    {
        using var tab = new FlimTab();
        FlimTab.Until(() => tab.Model.DecayOverlays.Count == 2 && tab.Find<Control>(c => c.Name == "DecayPlot").Bounds.Width > 0);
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
