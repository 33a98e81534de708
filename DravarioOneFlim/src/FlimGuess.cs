/*
 * Holds starting values and bounds for fitted parameters and for a spectrum's lifetime grid. Each
 * type has a Fault method that returns null when the value is acceptable, or otherwise a short
 * phrase naming the bad value.
 */
using System;

namespace Dravario.One.Flim;

public readonly record struct LifetimeGuess( double Guess, double Min, double Max, bool Held = false );

public readonly record struct ParameterGuess( double Guess, bool Held = false, double? Min = null, double? Max = null )
{
    /// <summary>
    /// A null guess passes. Each comparison is negated as !(x &gt;= least) so that NaN, which fails
    /// every comparison, is also rejected.
    /// </summary>
    internal static string? Fault( ParameterGuess? guess, string name, string unit, double least )
    {
        if ( guess is not { } g )
            return null;

        var low = g.Min ?? least;
        var high = g.Max ?? double.PositiveInfinity;

        if ( !( g.Guess >= least ) || !double.IsFinite( g.Guess ) )
            return $"a {name} of {g.Guess} {unit}";

        if ( g.Min is { } min && ( !( min >= least ) || !double.IsFinite( min ) ) )
            return $"a {name}'s limit of {min} {unit}";

        if ( g.Max is { } max && !( max >= least ) || double.IsNaN( high ) )
            return $"a {name}'s limit of {g.Max} {unit}";

        // A missing Min counts as least and a missing Max as +infinity. For example, least 0,
        // Guess 5 and Max 3 fail with "in [0, 3]".
        return low <= g.Guess && g.Guess <= high
            ? null
            : $"a {name} of {g.Guess} {unit} in [{low}, {high}]";
    }
}

public readonly record struct SpectrumGrid( double First, double Last, int Count )
{
    public const int MaxCount = 800;

    public static SpectrumGrid Default => new( 0.05, 20.0, 100 );

    /// <summary>
    /// The default grid passes: its start of 0.05 is positive, its end of 20 is finite and larger,
    /// and its count of 100 lies between 2 and MaxCount.
    /// </summary>
    internal static string? Fault( SpectrumGrid? grid )
    {
        if ( grid is not { } g )
            return null;

        if ( !( g.First > 0 ) || !( g.Last > g.First ) || !double.IsFinite( g.Last ) )
            return $"a spectrum from {g.First} ns to {g.Last} ns";

        return g.Count >= 2 && g.Count <= MaxCount
            ? null
            : $"a spectrum of {g.Count} lifetimes, 2 to {MaxCount}";
    }
}
