using System.Globalization;

namespace Dravario.Runtime.Text;

/// <summary>Formatting of whole-second durations ("1d 2h 3m 4s").</summary>
public static class Duration
{
    /// <summary>
    /// Formats non-negative durations of seconds, using up to 4 units of measure:
    /// day, hour, minute, second; leading units of `0` are omitted,
    /// while the smallest unit of measurement is always present, including `0s` for zero.
    /// The only punctuation is a single whitespace between units.
    /// </summary>
    /// <param name="zeroIsEver">when <c>true</c>, a duration of zero is denoted as <c>ever</c>
    /// instead of <c>0s</c>.</param>
    public static string FormatSeconds(long seconds, bool zeroIsEver = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(seconds);

        if (zeroIsEver && seconds == 0)
            return "ever";

        // Example: 90061 s gives 1 day, 1 h, 1 m, 1 s, written "1d 1h 1m 1s".
        var (days, rest1) = Math.DivRem(seconds, 24 * 3600);
        var (hours, rest2) = Math.DivRem(rest1, 3600);
        var (mins, secs) = Math.DivRem(rest2, 60);
        var culture = CultureInfo.InvariantCulture;
        // Once a leading unit is non-zero, every smaller unit is written, zeros included, e.g. "1h
        // 0m 5s".
        return days > 0
            ? string.Create(culture, $"{days}d {hours}h {mins}m {secs}s")
            : hours > 0
                ? string.Create(culture, $"{hours}h {mins}m {secs}s")
                : mins > 0
                    ? string.Create(culture, $"{mins}m {secs}s")
                    : string.Create(culture, $"{secs}s");
    }

    /// <summary>
    /// The number a run of digits spells, <see langword="null"/> unless it is one.
    /// </summary>
    /// <returns><see langword="null"/> when the span holds anything but digits or does not fit a <c>long</c>.</returns>
    private static long? Number(ReadOnlySpan<char> digits)
        => long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
}
