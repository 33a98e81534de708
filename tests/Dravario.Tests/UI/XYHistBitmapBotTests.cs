/*
 * Checks that the histogram bitmap bot paints one palette-coloured pixel per bin, first through an
 * explicit intensity window and then through the contrast fallback.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Dravario.Forky;
using Dravario.Runtime.BinAxes;
using Dravario.Runtime.Colors;
using Dravario.UI.Bots;
using Xunit;

namespace Dravario.Tests.UI;

public class XYHistBitmapBotTests
{
    static unsafe uint[] Pixels(WriteableBitmap bitmap)
    {
        using var fb = bitmap.Lock();
        var pixels = new uint[fb.Size.Width * fb.Size.Height];
        for (int y = 0; y < fb.Size.Height; y++)
            for (int x = 0; x < fb.Size.Width; x++)
                pixels[y * fb.Size.Width + x] = ((uint*)((byte*)fb.Address + y * fb.RowBytes))[x];
        return pixels;
    }

    [AvaloniaFact]
    public async Task CountsArePaintedThroughThePaletteOverTheWindowOrTheContrastOfTheRange()
    {
        ArgbColor red = (ArgbColor)"#FF0000", green = (ArgbColor)"#00FF00", blue = (ArgbColor)"#0000FF";
        var window = new Var<(double low, double high)>((0, 10));
        var bot = new XYHistBitmapBot();
        bot.IntensityWindowRef.Bind(window);
        bot.ContrastRef.Bind(new Var<(double low, double high)>((0, 0.5)));
        bot.LogIntensityRef.Bind(new Var<bool>(false));
        // With log off and gamma 1, the expected colours follow directly from the counts.
        bot.GammaRef.Bind(new Var<double>(1));
        bot.PaletteRef.Bind(new Var<ArgbColor[]>([red, green, blue]));
        bot.CountsPtr.Bind(new Var<ReadOnlyMemory<int>>(new[] { 0, 5, 10, 20, 2, 7 }));
        // Three bins across and two down give a 3×2 bitmap, filled row by row from the counts.
        bot.BinAxis2DRef.Bind(new Var<BinAxis2D>(new(new BinAxis(0, 3, 3), new BinAxis(0, 2, 2))));
        bot.MinRef.Bind(new Var<int>(0));
        bot.MaxRef.Bind(new Var<int>(40));

        await bot.RunAsync();

        Assert.Equal(3, bot.Bitmap.Value.PixelSize.Width);
        // The colours match the count's share of the window times two, rounded down: 7 in 0..10
        // gives 1.4, which is green, and 20, above the window, stays blue.
        Assert.Equal(new[] { red, green, blue, blue, red, green }.Select(c => c.Value), Pixels(bot.Bitmap.Value));

        // An empty window falls back to the contrast times the range: 0..20 here.
        window.Set((0, 0));
        await bot.RunAsync();

        // Over 0..20, 7 gives 0.7 and so stays red, while 10 reaches exactly 1 and turns green.
        Assert.Equal(new[] { red, red, green, blue, red, red }.Select(c => c.Value), Pixels(bot.Bitmap.Value));
    }
}
