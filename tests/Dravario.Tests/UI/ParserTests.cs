/*
 * Checks two text parsers: one turns a number with an optional SI prefix and unit into a scaled
 * double, and one turns a day, hour, minute and second string into a count of seconds.
 */
using System.Globalization;
using Dravario.UI.Parsers;
using Xunit;

namespace Dravario.Tests.UI;

public class ParserTests
{
    [Fact]
    public void SiStringsScaleByTheirPrefixAndCheckTheUnit()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture makes "1.5" parse with a dot, and the finally block restores the
        // previous culture so that other tests are not affected.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(1500, SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("1.5 kHz", "Hz"), 9);
            // With no expected unit the prefix still scales, so "2.5ns" gives 2.5e-9.
            Assert.Equal(2.5, SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("2.5ns") * 1e9, 9);
            Assert.Equal(-3, SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("-3"), 9);
            // A unit that begins with a prefix letter is the unit, not a prefix.
            Assert.Equal(5, SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("5 Pa", "Pa"), 9);
            Assert.Equal(5000, SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("5 kPa", "Pa"), 9);
            // The unit after the prefix must match the expected one, so Hz against s throws.
            Assert.Throws<ArgumentException>(() => SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("1.5 kHz", "s"));
            Assert.Throws<ArgumentException>(() => SIPrefixUnitStringToDouble.ParseSIPrefixUnitStringToDouble("kHz"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TimeStringsAddUpTheirPartsAndEverIsZeroOnlyWhenAsked()
    {
        // 86400 + 7200 + 180 + 4 = 93784 seconds.
        Assert.Equal(93784, TimeStringToIntParser.ParseTimeString("1d 2h 3m 4s"));
        // A bare number is taken as seconds.
        Assert.Equal(90, TimeStringToIntParser.ParseTimeString("90"));
        Assert.Equal(0, TimeStringToIntParser.ParseTimeString("ever", acceptEverAsZero: true));
        Assert.Throws<FormatException>(() => TimeStringToIntParser.ParseTimeString("ever"));
    }
}
