using System.Globalization;

namespace Dravario.Runtime.Text;

public static partial class SiNumber
{
    /// <summary>
    /// The number, scaled by its symbol: the unit, when the text ends in it, is dropped first.
    /// </summary>
    private static decimal? ParseDecimal(ReadOnlySpan<char> text, string unit)
    {
        var buffer = text.Length <= 256 ? stackalloc char[text.Length] : new char[text.Length];
        var number = WithoutWhitespace(text, buffer);
        if (unit.Length > 0 && number.EndsWith(unit, StringComparison.Ordinal))
            number = number[..^unit.Length];

        var scale = number.IsEmpty ? null : Scale(number[^1]);
        if (scale is { })
            number = number[..^1];

        if (Mantissa(number) is not { } mantissa)
            return null;

        try {
            return mantissa * (scale ?? 1m);
        } catch (OverflowException) {
            return null;
        }
    }

    /// <summary>
    /// A signed number with an optional fraction. The last '.' or ',' is the decimal point unless
    /// it is repeated, then it groups thousands like the other one: "1,234.5", "1.234,5", "1,234,567".
    /// </summary>
    private static decimal? Mantissa(ReadOnlySpan<char> text)
    {
        var sign = text is ['-' or '+', ..] ? text[0] : '+';
        if (text is ['-' or '+', ..])
            text = text[1..];

        var point = text.LastIndexOfAny('.', ',');
        if (point >= 0 && text.Count(text[point]) > 1)
            point = -1;

        var whole = point >= 0 ? text[..point] : text;
        var fraction = point >= 0 ? text[(point + 1)..] : [];
        if (fraction.ContainsAnyExceptInRange('0', '9'))
            return null;

        Span<char> digits = stackalloc char[Math.Min(text.Length + 2, 1024)];
        if (text.Length + 2 > digits.Length)
            return null;

        var n = 0;
        digits[n++] = sign;
        if (!Whole(whole, digits, ref n) || n + fraction.Length == 1)
            return null;

        digits[n++] = '.';
        fraction.CopyTo(digits[n..]);
        n += fraction.Length;
        return decimal.TryParse(digits[..n], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}
