/*
 * Checks BitmapPresenter in a headless window. The eyedropper averages a square of EyeDropperEnv
 * pixels around the pointer and shows the position and a labelled value with its unit. A 16 by 2
 * bitmap zooms on the mouse wheel while keeping its aspect ratio. Its boundary bars follow the
 * inlay's edges.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Dravario.UI.Controls;
using Dravario.UI.Imaging;
using Xunit;

namespace Dravario.Tests.UI;

public class BitmapPresenterTests
{
    [AvaloniaFact]
    public void TheEyedropperReadsTheMeanAroundThePixelUnderThePointer()
    {
        // Each pixel holds x² + y², so the centre pixel (2, 2) holds 8.
        var data = new int[5, 5];
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 5; x++)
                data[y, x] = x * x + y * y;
        var presenter = new BitmapPresenter
        {
            DataBitmap = data.ToWriteableBitmap(),
            Data = [data],
            DataLabel = ["Photons"],
            DataUnit = ["ct"],
            EnableEyeDropper = true,
            EyeDropperEnv = 3,
        };
        var window = HeadlessApp.Shown(presenter, 300, 300);
        var image = presenter.FindControl<Image>("MainImage")!;
        Assert.Same(presenter.DataBitmap, image.Source);
        Assert.True(image.Bounds.Width > 200);

        // The fitted image is centred, so the middle of the view is pixel (2, 2).
        window.MouseMove(new Point(150, 150));

        Assert.True(presenter.DisplayEyeDropper);
        var readout = presenter.FindControl<StackPanel>("EyeDropperPanel")!.Children.OfType<Label>()
            .Select(l => (string)l.Content!).ToList();
        Assert.Equal("Pos. X: 2 Pos. Y: 2", readout[0]);
        // The 3 by 3 mean about (2, 2) sums x² + y² over x and y in 1..3: 3·14 + 3·14 = 84, and 84
        // / 9 = 28/3, shown as 9.33.
        Assert.Equal($"Photons: {(28 / 3.0).ToString("0.##")} ct", readout[1]);

        presenter.EyeDropperEnv = 1;
        // Moving by one unit stays on pixel (2, 2), since each pixel is over 40 units wide, but it
        // refreshes the readout so it now shows the pixel alone.
        window.MouseMove(new Point(151, 150));
        Assert.Equal("Photons: 8 ct", presenter.FindControl<StackPanel>("EyeDropperPanel")!.Children.OfType<Label>().Last().Content);
    }

    [AvaloniaFact]
    public void AWideBitmapZoomsAndItsEdgeBarsFrameIt()
    {
        // 16 columns by 2 rows give the 8:1 ratio checked after zooming.
        var presenter = new BitmapPresenter { DataBitmap = new int[2, 16].ToWriteableBitmap(), ShowBoundaries = true };
        var window = HeadlessApp.Shown(presenter);
        double width = presenter.InlaySizeX;

        window.MouseWheel(new Point(200, 150), new Vector(0, 1));

        // One wheel step up must enlarge the image by more than 5%.
        Assert.True(presenter.InlaySizeX > width * 1.05);
        Assert.Equal(presenter.InlaySizeX / 8, presenter.InlaySizeY, 6);
        var inlay = presenter.InlayMargin;
        // Each bar's margin sits 3 units before the inlay edge it frames.
        Assert.Equal(inlay.Top - 3, presenter.FindControl<Border>("TopBar")!.Margin.Top, 6);
        Assert.Equal(inlay.Top + presenter.InlaySizeY - 3, presenter.FindControl<Border>("BottomBar")!.Margin.Top, 6);
        Assert.Equal(inlay.Left - 3, presenter.FindControl<Border>("LeftBar")!.Margin.Left, 6);
        Assert.Equal(inlay.Left + presenter.InlaySizeX - 3, presenter.FindControl<Border>("RightBar")!.Margin.Left, 6);
    }
}
