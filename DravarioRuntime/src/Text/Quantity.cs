namespace Dravario.Runtime.Text;

/// <summary>Denominated quantities.</summary>
public static class Quantity
{
    /// <summary>
    /// The value of a quantity denominated in a unit, <see langword="null"/> unless measured in one.
    /// </summary>
    /// <param name="units">The units the denomination is looked up among.</param>
    /// <param name="current">The unit chosen when the text names none.</param>
    /// <remarks>
    /// The denomination is the run of letters that ends the text; the first of
    /// <paramref name="units"/> that <see cref="QuantityUnit.Answers"/> to it is detected.
    /// </remarks>
    /// <returns>The value multiplied by the detected unit's <see cref="QuantityUnit.Scale"/>,
    /// with the detected unit.</returns>
    public static (double Value, QuantityUnit Unit)? Parse(
        ReadOnlySpan<char> text, IReadOnlyList<QuantityUnit> units, QuantityUnit? current)
    {
        // Trailing letters name the unit; whatever precedes them must be a number, so "12.5 km"
        // splits into "12.5 " and "km".
        text = text.Trim();
        var number = text.Length;
        while (number > 0 && char.IsLetter(text[number - 1]))
            number--;

        var name = text[number..];
        // An empty name falls back to current; a name matching no unit makes the result null, even
        // if current is set.
        var unit = name.IsEmpty ? current : null;
        for (var i = 0; unit is null && i < units.Count; i++)
            if (units[i].Answers(name))
                unit = units[i];

        if (unit is null || SiNumber.ParseNumber(text[..number]) is not { } mantissa)
            return null;

        try {
            // Multiplied as decimal so the mantissa keeps its digits; a scale outside the decimal
            // range raises OverflowException, which turns into null.
            return ((double)(mantissa * (decimal)unit.Scale), unit);
        } catch (OverflowException) {
            return null;
        }
    }

    /// <summary>
    /// Formats a quantity stored in <paramref name="unit"/>: the value scaled to it, and its
    /// <see cref="QuantityUnit.Symbol"/>.
    /// </summary>
    /// <remarks>
    /// There is no prefixing of units.
    /// </remarks>
    public static string Format(double stored, QuantityUnit unit, IFormatProvider? culture)
    {
        var number = FormatNumber(stored, unit, culture);
        // A unit with an empty symbol is written as a bare number, with no trailing space.
        return unit.Symbol.Length is 0 ? number : $"{number} {unit.Symbol}";
    }

    /// <summary>The stored value scaled to a unit, without a <see cref="SiNumber">SI</see> prefix.</summary>
    public static string FormatNumber(double stored, QuantityUnit unit, IFormatProvider? culture)
        => SiNumber.Format(stored / unit.Scale, "", SiPrefix.None, unit.Decimals, culture);
}
