using System.Diagnostics.CodeAnalysis;

namespace Dravario.Runtime.Text;

/// <summary>A unit a <see cref="Quantity">quantity</see> is denominated in.</summary>
/// <param name="Symbol">The symbol the unit answers to, and the one <c>Format</c> writes after a
/// value; nothing is written when it is empty.</param>
/// <param name="Scale">The number of stored base units in one of this unit.</param>
/// <param name="Decimals">The number of decimals a value is formatted with.</param>
/// <param name="Aliases">Additional names the unit answers to, beyond its <paramref name="Symbol"/>.</param>
public sealed record QuantityUnit(string Symbol, double Scale, int Decimals = 0, params string[] Aliases)
{
    /// <summary>Whether the name is the unit's symbol or one of its aliases, ignoring case.</summary>
    public bool Answers(ReadOnlySpan<char> name)
    {
        if (name.Equals(Symbol.AsSpan(), StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (var alias in Aliases)
            if (name.Equals(alias.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return true;

        return false;
    }
}
