/*
 * Drives the FLIM tab headlessly under Avalonia. Each test acts through a control, the view model
 * or simulated mouse input, then waits with FlimTab.Until for the change to show in the document's
 * content or in the model.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dravario.One.Flim;
using Xunit;

namespace Dravario.Tests.FlimView;

public class FlimInspectorTests
{
    [AvaloniaFact]
    public void EditsOfTheModelKindAndALifetimeRowReachTheAnalysis()
    {
        using var tab = new FlimTab();
        var model = tab.Model;
        // The model-kind list is touched only once the analysis has a lifetime part, and the
        // ComboBox is found by its item source.
        FlimTab.Until(() => model.HasLifetimeAnalysis);
        tab.Find<ComboBox>(c => c.ItemsSource == Dravario.One.Flim.UI.FlimViewModel.ModelKinds).SelectedItem = ModelKind.GaussIrf;
        FlimTab.Until(() => tab.Document.Content.Value.Model.Kind == ModelKind.GaussIrf);

        model.AddLifetimeCommand.Execute(null);
        // The added lifetime must reach both the document's model and the view model's rows.
        FlimTab.Until(() => tab.Document.Content.Value.Model.Lifetimes.Count == 1 && model.Lifetimes.Count == 1);
        var row = Assert.Single(model.Lifetimes);
        row.Guess = "3";
        row.Max = "8";
        row.Held = true;
        // Guess 3, maximum 8 and held arrive together as one LifetimeGuess, and its 0.1 is a row
        // value the test leaves unset.
        FlimTab.Until(() => tab.Document.Content.Value.Model.Lifetimes[0] == new LifetimeGuess(3, 0.1, 8, true));
        // A guess outside its limits is refused and said; the model keeps the last good one.
        row.Guess = "9";
        // A guess of 9 exceeds the maximum of 8, so the message is set at once and the document
        // keeps 3.
        Assert.NotNull(model.Said);
        Assert.Equal(3, tab.Document.Content.Value.Model.Lifetimes[0].Guess);
        row.RemoveCommand.Execute(null);
        FlimTab.Until(() => tab.Document.Content.Value.Model.Lifetimes.Count == 0);
    }

    [AvaloniaFact]
    public void ARectangleDrawnOnThePictureBecomesARegionAndUndoTakesItBack()
    {
        using var tab = new FlimTab();
        var picture = tab.Find<Image>(i => i.Name == "Picture");
        // Mouse points are computed from the picture's bounds, so it must have a source and a
        // laid-out width first.
        FlimTab.Until(() => picture.Source is not null && picture.Bounds.Width > 0);
        tab.Model.Drawing = 1;
        // From the middle of pixel (1, 1) to the middle of pixel (2, 2) of the 8 × 8 picture.
        var side = picture.Bounds.Width / 8;
        // Maps a position in picture pixels to window coordinates: 1.5 is the middle of pixel 1,
        // scaled by the on-screen width of one pixel.
        Point At(double x, double y) => picture.TranslatePoint(new Point(x * side, y * side), tab.Window)!.Value;
        tab.Window.MouseDown(At(1.5, 1.5), MouseButton.Left);
        tab.Window.MouseMove(At(2.5, 2.5));
        tab.Window.MouseUp(At(2.5, 2.5), MouseButton.Left);
        FlimTab.Until(() => tab.Document.Content.Value.Frames[0].Regions.Count == 1);
        var corners = ((RegionOutline.Path)tab.Document.Content.Value.Frames[0].Regions[0].Outline).Anchors.Select(a => a.At).ToArray();
        // Pixels of 8 positions: the middles of pixels 1 and 2 lie at 12 and 20.
        Assert.Equal(12, corners.Min(p => p.X), 3);
        Assert.Equal(20, corners.Max(p => p.Y), 3);
        FlimTab.Until(() => tab.Model.Regions.Count == 2);

        tab.View.Edit[0].Command!.Execute(null);
        FlimTab.Until(() => tab.Document.Content.Value.Frames[0].Regions.Count == 0);
    }

    [AvaloniaFact]
    public void WithoutALicenceTheFitButtonSaysWhy()
    {
        using var tab = new FlimTab(licensed: false);
        // Waits for the decay plot before pressing Fit. The refusal fills Said, and no row gets a
        // fitted value.
        FlimTab.Until(() => tab.Model.DecayItems.Count > 0);
        var fit = tab.Find<Button>(b => b.Content is "Fit");
        fit.Command!.Execute(null);
        FlimTab.Until(() => tab.Model.Said is not null);
        Assert.StartsWith("FLIM analysis", tab.Model.Said);
        Assert.All(tab.Model.Lifetimes, r => Assert.Equal("", r.Fitted));
    }

    [AvaloniaFact]
    public void WhereTheKernelGrantsTheFitItsLifetimeAndCurveReachTheView()
    {
        using var tab = new FlimTab();
        var model = tab.Model;
        FlimTab.Until(() => model.DecayItems.Count > 0);
        tab.Find<Button>(b => b.Content is "Fit").Command!.Execute(null);
        // The fit is done once the first row shows a fitted value and the second decay layer is
        // available.
        FlimTab.Until(() => model.Lifetimes.Count > 0 && model.Lifetimes[0].Fitted != "" && model.DecayLayers[1].IsAvailable);
        Assert.Null(model.Said);
        // The recording's decay has a lifetime of 2 ns.
        var tau = double.Parse(model.Lifetimes[0].Fitted.Split(' ')[0], CultureInfo.CurrentCulture);
        Assert.InRange(tau, 1.8, 2.2);
        model.Mode = FlimMode.Fitted;
        FlimTab.Until(() => model.DecayItems.Count >= 2 && model.ResidualItems.Count == 1);
        // A layer the user hides stays hidden through other edits; only a change of mode sets it again.
        model.DecayLayers[1].IsShown = false;
        var before = model.ShownPicture;
        // Turning the picture is an edit other than a mode change, so the hidden layer must stay
        // hidden after it.
        model.TurnLeftCommand.Execute(null);
        FlimTab.Until(() => model.ShownPicture != before);
        Assert.False(model.DecayLayers[1].IsShown);
    }
}
