using System.Linq;
using System.Runtime.CompilerServices;

namespace Dravario.One.Flim;

/// <summary>
/// The settings of the phasor projection - the harmonic the analysis is computed at, the
/// laser period, the minimum photon count, and the cursors drawn on it.
/// </summary>
public sealed record FlimPhasor
{
    /// <summary>The harmonic a session may ask at most.</summary>
    public const int MaxHarmonic = 8,
    // How many cursors one projection may carry.
    MaxCursors = 64;

    /// <summary>The harmonic the analysis is computed at, from 1 to <see cref="MaxHarmonic"/>.</summary>
    public int Harmonic { get; init; } = 1;

    /// <summary>The laser period in nanoseconds, unset while the recording's is unknown.</summary>
    public double? Period { get; init; }

    /// <summary>The fewest photons a pixel must hold to join the ring.</summary>
    public int MinimumPhotons { get; init; } = 100;

    /// <summary>The drawn cursors, in the order they are taken.</summary>
    public ValueList<PhasorCursor> Cursors { get; init; } = PhasorCursor.None;

    /// <summary>
    /// The fault a projection carries, written as what it has - or nothing at all when its
    /// values meet the rules below.
    /// </summary>
    internal static string? Fault(FlimPhasor? phasor) => phasor switch
    {
        null => "no phasor settings",
        var values => values.Harmonic is >= 1 and <= MaxHarmonic
            ? values.Period is { } period && (!(period > 0) || !double.IsFinite(period))
            ? $"a period of {period} ns"
            : values.MinimumPhotons is >= 1
            ? values.Cursors is null ? "cursors that are none"
            : values.Cursors.Count > MaxCursors ? $"more than {MaxCursors} cursors"
            : values.Cursors.Select(PhasorCursor.Fault).FirstOrDefault(fault => fault is not null)
            : $"fewest photons of {values.MinimumPhotons}"
            : $"a harmonic of {values.Harmonic}, 1 to {MaxHarmonic}",
    };
}
