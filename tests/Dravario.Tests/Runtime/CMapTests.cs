/*
 * Checks colour maps built from the CET catalogue: the L1 grey ramp, the R2 rainbow, the spectrum,
 * and palettes that ramp each hue from black. Palettes.Cet gives an ArgbColor array for a
 * catalogue name, while CMap exposes the map's line of points with lightness L. Asking for an
 * unknown name throws KeyNotFoundException.
 */
using Dravario.Runtime.Colors;
using Dravario.Runtime.Colors.Cet;
using Xunit;

namespace Dravario.Tests.Runtime;

public class CMapTests
{
    [Fact]
    public void L1IsAnEvenGreyRampFromBlackToWhite()
    {
        var grey = Palettes.Cet("L1");
        Assert.Equal(256, grey.Length);
        Assert.Equal(new ArgbColor(0, 0, 0), grey[0]);
        Assert.Equal(new ArgbColor(255, 255, 255), grey[^1]);
        Assert.All(grey, c => Assert.True(c.Red == c.Green && c.Green == c.Blue));
        Assert.All(grey.Zip(grey.Skip(1)), pair => Assert.True(pair.Second.Red >= pair.First.Red));

        // Equalised in lightness: every step of the line is as long as the others.
        var line = new CMap(ColorCETLibrary.Get("L1")).Line;
        // 256 entries make 255 steps from lightness 0 to 100, so each step is 100 / 255 ≈ 0.392 to
        // six places.
        Assert.All(line.Zip(line.Skip(1)), pair => Assert.Equal(100.0 / 255, pair.Second.L - pair.First.L, 6));
    }

    [Fact]
    public void R2RunsFromBlueThroughGreenAndYellowToRed()
    {
        Assert.Contains("R2", ColorCETLibrary.Names);
        var rainbow = Palettes.Cet("R2");
        Assert.Equal(256, rainbow.Length);
        // The checks sample the start, two inner points and the end, testing which channels
        // dominate rather than exact values.
        ArgbColor blue = rainbow[0], green = rainbow[96], yellow = rainbow[192], red = rainbow[^1];
        Assert.True(blue.Blue > blue.Red && blue.Blue > blue.Green, $"{blue}");
        Assert.True(green.Green > green.Red && green.Green > green.Blue, $"{green}");
        Assert.True(yellow.Red > 150 && yellow.Green > 150 && yellow.Blue < 100, $"{yellow}");
        Assert.True(red.Red > 150 && red.Green < 100 && red.Blue < 100, $"{red}");

        // The spectrum begins from its own blue ahead of R2's points; a catalogue entry is not changed by it.
        var spectrum = Palettes.Spectrum();
        // The spectrum's first colour differs from R2's, yet R2 still has its 5 catalogue points
        // afterwards.
        Assert.NotEqual(rainbow[0], spectrum[0]);
        Assert.Equal(5, ColorCETLibrary.Get("R2").ColorPoints.Count);
        Assert.Throws<KeyNotFoundException>(() => ColorCETLibrary.Get("nope"));
    }

    [Fact]
    public void HueByBrightnessRampsEachHueFromBlack()
    {
        // Two hues of three steps make six entries: 0 to 2 ramp red up from black, and 3 to 5 do
        // the same for blue.
        var palette = Palettes.HueByBrightness([new ArgbColor(255, 0, 0), new ArgbColor(0, 0, 255)], 3);
        Assert.Equal([new(0, 0, 0), new(255, 0, 0), new(0, 0, 0), new(0, 0, 255)],
            new[] { palette[0], palette[2], palette[3], palette[5] });
        // Sampling 3 of the 6 takes entries 0, 2 and 5.
        Assert.Equal([palette[0], palette[2], palette[5]], Palettes.Sample(palette, 3));
        // A single step per hue is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => Palettes.HueByBrightness([new ArgbColor(1, 2, 3)], 1));
    }
}
