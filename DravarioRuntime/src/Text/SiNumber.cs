using System.Globalization;

namespace Dravario.Runtime.Text;

/// <summary>
/// Numbers in their decimal (SI) scale: a mantissa, optionally followed by an uppercase or
/// lowercase scaling <see cref="Symbol">symbol</see>, where both <c>K</c> and <c>k</c> scale
/// by a thousand.
/// </summary>
public static partial class SiNumber
{
    /// <summary>The number a text is read as, <see langword="null"/> when it is not.</summary>
    public static double? Parse(ReadOnlySpan<char> text, string unit = "")
        => ParseDecimal(text, unit) is { } scaled ? (double)scaled : null;

    /// <returns>The decimal mantissa of the number, <see langword="null"/> unless the whole text is one.</returns>
    public static decimal? ParseNumber(ReadOnlySpan<char> text)
    {
        // Whitespace removal never lengthens the text, so a buffer of the same length always
        // suffices; up to 256 chars it lives on the stack.
        var buffer = text.Length <= 256 ? stackalloc char[text.Length] : new char[text.Length];
        return Mantissa(WithoutWhitespace(text, buffer));
    }

    /// <param name="decimals">The non-negative number of decimals written.</param>
    public static string Format(double value, string unit, SiPrefix prefix,
        int decimals, IFormatProvider? culture)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(decimals);

        // The format string is built invariantly so that the decimal count is not rendered with
        // culture digits.
        var number = Scaled(value, (int)prefix).ToString(
            $"F{decimals.ToString(CultureInfo.InvariantCulture)}", culture);
        var symbol = Symbol(prefix) + unit;
        return symbol.Length is 0 ? number : $"{number} {symbol}";
    }

    /// <summary>
    /// Formats a number in the largest prefix for which its mantissa is no smaller than 1,
    /// and no higher than 999.
    /// </summary>
    /// <remarks>
    /// The prefix is checked by its <i>rounded</i> mantissa, so a number of `999.6` at no decimals
    /// is formatted as `1 k` and not as `1000`.
    /// </remarks>
    public static string Format(double value, string unit, int decimals, IFormatProvider? culture)
        => Format(value, unit, PrefixFor(value, decimals), decimals, culture);

    private static SiPrefix PrefixFor(double value, int decimals)
    {
        if (!double.IsFinite(value) || value is 0)
            return SiPrefix.None;

        // Candidate exponent is the multiple of 3 at or below log10 of the magnitude, kept within
        // femto to tera.
        var exponent = int.Clamp((int)Math.Floor(Math.Log10(Math.Abs(value)) / 3d) * 3,
            (int)SiPrefix.Femto, (int)SiPrefix.Tera);
        // Guards against Log10 landing just above a multiple of 3 for a value whose mantissa is
        // below 1.
        if (exponent > (int)SiPrefix.Femto && Math.Abs(Scaled(value, exponent)) < 1)
            exponent -= 3;

        // Rounding mirrors the output format (capped at 15 decimals, the limit of Math.Round) so
        // the prefix follows the digits written; e.g. 999.6 at 0 decimals rounds to 1000 and moves
        // up to kilo.
        var mantissa = Math.Round(Scaled(value, exponent), Math.Min(decimals, 15),
            MidpointRounding.AwayFromZero);
        if (exponent < (int)SiPrefix.Tera && Math.Abs(mantissa) >= 1000)
            exponent += 3;

        return (SiPrefix)exponent;
    }

    /// <returns>The symbol of the prefix, unavailable otherwise.</returns>
    public static string Symbol(SiPrefix prefix) => prefix switch {
        SiPrefix.Femto  => "f",
        SiPrefix.Pico   => "p",
        SiPrefix.Nano   => "n",
        SiPrefix.Micro  => "µ",
        SiPrefix.Milli  => "m",
        SiPrefix.None   => "",
        SiPrefix.Kilo   => "k",
        SiPrefix.Mega   => "M",
        SiPrefix.Giga   => "G",
        SiPrefix.Tera   => "T",
        _ => throw new ArgumentOutOfRangeException(nameof(prefix))
    };

    /// <summary>The text without its whitespace glyphs, written into the buffer.</summary>
    private static ReadOnlySpan<char> WithoutWhitespace(ReadOnlySpan<char> text, Span<char> buffer)
    {
        var n = 0;
        foreach (var c in text)
            if (!char.IsWhiteSpace(c))
                buffer[n++] = c;

        return buffer[..n];
    }

    /// <returns><see langword="null"/> unless the symbol is a prefix's one.</returns>
    private static decimal? Scale(char c) => c switch {
        'f' => 1e-15m,
        'p' => 1e-12m,
        'n' => 1e-9m,
        'u' or 'µ' or 'μ' => 1e-6m,
        'm' => 1e-3m,
        'K' or 'k' => 1e3m,
        'M' => 1e6m,
        'G' => 1e9m,
        'T' => 1e12m,
        _ => null
    };

    /// <summary>
    /// Divides by an exact power of ten rather than multiplying by its reciprocal, which keeps e.g.
    /// 1e-6 exact in decimal form.
    /// </summary>
    private static double Scaled(double value, int exponent) => exponent switch {
        > 0 => value / Power(exponent),
        0   => value,
        < 0 => value * Power(-exponent),
    };

    /// <summary>
    /// Only multiples of 3 up to 15 are valid, matching the prefix exponents.
    /// </summary>
    private static double Power(int exponent) => exponent switch {
         3 => 1e3,
         6 => 1e6,
         9 => 1e9,
        12 => 1e12,
        15 => 1e15,
        _  =>
            throw new ArgumentOutOfRangeException(nameof(exponent))
    };

    /// <returns>Whether the group is not malformed.</returns>
    private static bool Whole(ReadOnlySpan<char> whole, Span<char> digits, ref int n)
    {
        var separator = whole.IndexOfAny('.', ',');
        var grouped = separator >= 0 ? whole[separator] : '\0';
        if (grouped == '\0') {
            if (whole.ContainsAnyExceptInRange('0', '9'))
                return false;

            whole.CopyTo(digits[n..]);
            n += whole.Length;
            return true;
        }

        var first = true;
        foreach (var group in whole.Split(grouped)) {
            // Split yields ranges, so the group is sliced out of the original text.
            var digit = whole[group];
            if ((first ? digit.Length is < 1 or > 3 : digit.Length is not 3)
                || digit.ContainsAnyExceptInRange('0', '9'))
                return false;

            digit.CopyTo(digits[n..]);
            n += digit.Length;
            first = false;
        }

        return true;
    }
}
