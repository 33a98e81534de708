/*
 * Checks ArgbColor's hex text forms, its refusal of malformed text, conversions between HSV, RGB,
 * LAB and XYZ, and PaletteExtension.ApplyTone. Parsing is tried both by cast and by Parse, and
 * writing back goes through the string cast. ApplyTone maps each value through a ToneCurve onto
 * either a two-dimensional palette, with a second value choosing the hue column, or a flat
 * palette.
 */
using Dravario.Runtime;
using Dravario.Runtime.Colors;
using Xunit;

namespace Dravario.Tests.Runtime;

public class ColorTests
{
    /// <summary>
    /// Short forms double each digit, so "#f80" is FF8800 with alpha FF. Four digits put alpha
    /// first, so "#8f80" is 88FF8800. In these cases the written form is uppercase and keeps alpha
    /// only when it is not FF.
    /// </summary>
    [Theory]
    [InlineData("#56B4E9", 0xFF56B4E9u, "#56B4E9")]
    [InlineData("#f80", 0xFFFF8800u, "#FF8800")]
    [InlineData("#8f80", 0x88FF8800u, "#88FF8800")]
    [InlineData("#80FF0000", 0x80FF0000u, "#80FF0000")]
    public void ArgbColorsParseTheHexFormsAndWriteThemBack(string text, uint value, string written)
    {
        var color = (ArgbColor)text;
        Assert.Equal(value, (uint)color);
        Assert.Equal(written, (string)color);
        Assert.Equal(color, ArgbColor.Parse(written));
        // Shift binds tighter than &, so for 0xFF56B4E9 this is 0xFF56B4 & 0xFF, which is 0xB4,
        // the green byte.
        Assert.Equal(value >> 8 & 0xFF, (uint)color.Green);
    }

    /// <summary>
    /// Null goes only through TryParse. The other cases are a missing '#', five digits, a non-hex
    /// digit and a leading sign.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("56B4E9")]
    [InlineData("#56B4E")]
    [InlineData("#56B4EG")]
    [InlineData("#+6B4E9")]
    public void MalformedColorsDoNotParse(string? text)
    {
        Assert.False(ArgbColor.TryParse(text, out _));
        if (text is not null)
            Assert.Throws<FormatException>(() => ArgbColor.Parse(text));
    }

    [Fact]
    public void ColorsConvertBetweenSpaces()
    {
        // Hue 360 is red again, as hue 0 is.
        Assert.Equal(new ArgbColor(255, 0, 0), new HsvColorF(360, 1, 1).ToRGB().ToArgb());
        Assert.Equal(new ArgbColor(255, 0, 0), new HsvColorF(0, 1, 1).ToRGB().ToArgb());
        Assert.Equal(new ArgbColor(0, 255, 0), new HsvColorF(120, 1, 1).ToRGB().ToArgb());
        var lab = ((RgbColorF)new ArgbColor(255, 255, 255)).ToLAB();
        Assert.Equal(100, lab.L, 3);
        Assert.Equal(new ArgbColor(10, 200, 30), ((RgbColorF)new ArgbColor(10, 200, 30)).ToLAB().ToXYZ().ToRGB().ToArgb());
    }

    [Fact]
    public void TonesPickTheLevelAndHuesTheColumn()
    {
        // Two hues by three levels, stored hue after hue as Palettes.HueByBrightness lays them out.
        ArgbColor[] wheel = [.. Enumerable.Range(0, 6).Select(i => new ArgbColor(i, 0, 0))];
        var image = new ArgbColor[4];
        // The 3 by 2 view is indexed row * 2 + column, so the expected reds are indices. Value 10
        // reaches the top row (2), hue 5 falls in column 0 and hue 10 in column 1, giving 4 and 5.
        // NaN gives a transparent pixel.
        PaletteExtension.ApplyTone<float, double, ArgbColor>([0f, 10f, 10f, float.NaN], 0, 10,
            [0, 5, 10, 5], new ToneCurve(0, 10), new ReadOnlySpan2D<ArgbColor>(wheel, 3, 2), image);
        Assert.Equal([0, 4, 5, 0], image.Select(c => c.Red));
        Assert.Equal(0, image[3].Alpha);

        var gray = new ArgbColor[3];
        // On the flat palette with a log curve, 0 takes the first entry, the top value 99 takes
        // the last of six (red 5), and NaN gives red 0.
        PaletteExtension.ApplyTone<double, ArgbColor>([0, 99, double.NaN], new ToneCurve(0, 99, Log: true), wheel, gray);
        Assert.Equal([0, 5, 0], gray.Select(c => c.Red));
        // One value against two hues and two pixels: mismatched lengths throw.
        Assert.Throws<ArgumentException>(() =>
            PaletteExtension.ApplyTone<float, double, ArgbColor>([0f], 0, 1, [0, 1], new ToneCurve(0, 1), new ReadOnlySpan2D<ArgbColor>(wheel, 3, 2), new ArgbColor[2]));
    }
}
