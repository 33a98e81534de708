/*
 * Checks the text helpers. SiNumber parses numbers with SI prefixes and an optional unit,
 * accepting either comma or dot as the decimal mark when grouping is consistent, and returns null
 * for anything malformed. It formats with a chosen precision and either a picked or a fixed
 * prefix. Quantity parses against a list of units with an optional default, and Duration splits
 * seconds into days to seconds.
 */
using System.Globalization;
using Dravario.Runtime.Text;
using Xunit;

namespace Dravario.Tests.Runtime;

public class TextTests
{
    /// <summary>
    /// "1,5" reads the comma as the decimal mark. "1,234.5" and "1.234.567" read commas or repeated
    /// dots as grouping. "m" is milli, so ".5m" is 5e-4.
    /// </summary>
    [Theory]
    [InlineData("12", "", 12.0)]
    [InlineData(" -2.5 k", "", -2500.0)]
    [InlineData("1,5", "", 1.5)]
    [InlineData("1,234.5", "", 1234.5)]
    [InlineData("1.234.567", "", 1234567.0)]
    [InlineData("3 ns", "s", 3e-9)]
    [InlineData("4µs", "s", 4e-6)]
    [InlineData("7 s", "s", 7.0)]
    [InlineData("2M", "", 2e6)]
    [InlineData(".5m", "", 5e-4)]
    public void SiNumbersParseWithTheirPrefix(string text, string unit, double expected)
    {
        Assert.Equal(expected, SiNumber.Parse(text, unit)!.Value, 15);
    }

    /// <summary>
    /// Groups of two digits ("1,23.4"), mixed repeated marks, exponents, a doubled sign and a bare
    /// prefix or sign are all rejected.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("-")]
    [InlineData("k")]
    [InlineData("1x")]
    [InlineData("1,23.4")]
    [InlineData("1.2.3,4,5")]
    [InlineData("1.5e3")]
    [InlineData("--1")]
    public void MalformedNumbersParseAsNull(string text)
    {
        Assert.Null(SiNumber.Parse(text));
    }

    [Fact]
    public void SiNumbersFormatInTheirPrefix()
    {
        var invariant = CultureInfo.InvariantCulture;
        Assert.Equal("1.50 ns", SiNumber.Format(1.5e-9, "s", 2, invariant));
        // 999.6 rounds to 1000 at zero decimals, which moves it up a prefix to "1 ks".
        Assert.Equal("1 ks", SiNumber.Format(999.6, "s", 0, invariant));
        // A fixed prefix is kept even for zero.
        Assert.Equal("0.0 µs", SiNumber.Format(0.0, "s", SiPrefix.Micro, 1, invariant));
        Assert.Equal("12", SiNumber.Format(12, "", 0, invariant));
        // ParseNumber ignores inner spaces and returns a decimal, but accepts no prefix.
        Assert.Equal(12.5m, SiNumber.ParseNumber(" 1 2.5"));
        Assert.Null(SiNumber.ParseNumber("12k"));
    }

    [Fact]
    public void QuantitiesParseInTheirUnitAndFormatBack()
    {
        var ns = new QuantityUnit("ns", 1e-9, 2, "nanoseconds");
        var ps = new QuantityUnit("ps", 1e-12, 0);
        QuantityUnit[] units = [ns, ps];
        // A unit in the text wins, and a bare number takes the default unit. A long name also
        // matches, an unknown unit gives null, and so does no unit with no default.
        Assert.Equal((2.5e-9, ns), Quantity.Parse("2.5 ns", units, ps));
        Assert.Equal((300e-12, ps), Quantity.Parse("300", units, ps));
        Assert.Equal(ns, Quantity.Parse("1 nanoseconds", units, null)!.Value.Unit);
        Assert.Null(Quantity.Parse("1 ms", units, ns));
        Assert.Null(Quantity.Parse("1", units, null));
        Assert.Equal("2.50 ns", Quantity.Format(2.5e-9, ns, CultureInfo.InvariantCulture));
        // 86405 s is one day (86400 s) plus 5 s.
        Assert.Equal("1d 0h 0m 5s", Duration.FormatSeconds(86405));
    }
}
