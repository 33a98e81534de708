/*
 * Checks the numeric rulers' ticks, each with a domain value, a 0..1 screen fraction, a label and
 * major/minor flags, for spacing, direction, labels and empty ranges.
 */
using Dravario.UI.Ruler;
using Xunit;

namespace Dravario.Tests.UI;

public class RulerTests
{
    [Fact]
    public void LinearTicksStepEvenlyInsideTheRangeAndLabelByStep()
    {
        var ruler = new LinearNumericH { Limits = new Limits { Min = 0, Max = 1, Screen = 20 } };
        var ticks = ruler.Ticks;

        Assert.True(ticks.Length >= 3);
        Assert.All(ticks, t => Assert.InRange(t.Domain, 0, 1));
        // Over 0..1 the screen fraction equals the domain value, so it is the tick's share of the
        // range.
        Assert.All(ticks, t => Assert.Equal(t.Domain, t.Screen, 9));
        double step = ticks[1].Domain - ticks[0].Domain;
        for (int i = 2; i < ticks.Length; i++)
            Assert.Equal(step, ticks[i].Domain - ticks[i - 1].Domain, 9);
        // Labels fit the budget, and a tenth step prints one decimal.
        Assert.True(ticks.Sum(t => t.Label.Length) <= 20);
        Assert.Equal("0.2", new LinearNumericV { Limits = new Limits { Min = 0, Max = 1, Screen = 6 } }.Ticks[1].Label);
    }

    [Fact]
    public void AReversedRangeWalksDownAndAnEmptyOneHasNoTicks()
    {
        var down = new LinearNumericV { Limits = new Limits { Min = 10, Max = 0, Screen = 5 } }.Ticks;
        Assert.NotEmpty(down);
        Assert.True(down[0].Domain > down[^1].Domain);
        // The first tick holds the largest value yet sits at screen 0, so screen position runs
        // from Min toward Max.
        Assert.Equal(0.0, down[0].Screen, 9);

        Assert.Empty(new LinearNumericV { Limits = new Limits { Min = 3, Max = 3, Screen = 5 } }.Ticks);
    }

    [Fact]
    public void LogTicksAreDecadesWithUnlabelledMinorsInScreenOrder()
    {
        var ticks = new Log10Numeric { Limits = new Limits { Min = 1, Max = 1000, Screen = 10 } }.Ticks;

        Assert.Equal(new[] { 1.0, 10, 100, 1000 }, ticks.Where(t => t.IsMajor).Select(t => t.Domain));
        Assert.Equal(new[] { "1", "10", "100", "1,000" }, ticks.Where(t => t.IsMajor).Select(t => t.Label));
        // 24 fits eight minors per decade across the three decades.
        Assert.Equal(24, ticks.Count(t => t.IsMinor));
        // 10 is one decade of three above 1, so it lands a third of the way along.
        Assert.Equal(1.0 / 3, ticks.Single(t => t.Domain == 10).Screen, 9);
        Assert.Equal(ticks.OrderBy(t => t.Screen), ticks);
        // Zero has no logarithm, so a range starting there gives no ticks.
        Assert.Empty(new Log10Numeric { Limits = new Limits { Min = 0, Max = 10 } }.Ticks);
    }
}
