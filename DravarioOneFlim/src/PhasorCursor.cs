using Dravario.Runtime.Colors;

namespace Dravario.One.Flim;

/// <summary>A cursor drawn on the phasor graph.</summary>
/// <remarks>
/// A cursor is a named outline set on the projection. It draws in its own
/// <see cref="Color"/>, or the entry of <see cref="Colors"/> at its position while none is set.
/// </remarks>
/// <param name="Name">The cursor's name.</param>
/// <param name="Outline">The outline the cursor bounds.</param>
public sealed record PhasorCursor(string Name, RegionOutline Outline)
{
    /// <summary>The tolerance the cursor's checks are taken at.</summary>
    public const double Tolerance = 0.0001;

    /// <summary>The cursor's own colour, or none to take the default at its position.</summary>
    public string? Color { get; init; }

    /// <summary>
    /// A cursor's default colours, taken in turn by its position in the list.
    /// </summary>
    public static ArgbColor[] Colors { get; } =
    [
        (ArgbColor)"#56B4E9", (ArgbColor)"#009E73", (ArgbColor)"#F0E442",
        (ArgbColor)"#0072B2", (ArgbColor)"#D55E00", (ArgbColor)"#CC79A7",
    ];

    /// <summary>The standing default of <see cref="FlimPhasor.Cursors"/> - an empty list.</summary>
    public static ValueList<PhasorCursor> None { get; } = new([]);

    /// <summary>The drawn color at a cursor's position in its list - its own, or the
    /// default.</summary>
    /// <remarks>Wraps past the defaults, so any position lands.</remarks>
    public ArgbColor Tint(int index) => Color is { } own
        ? ArgbColor.Parse(own) : ColorOf(index);

    /// <summary>
    /// The colour a cursor at <paramref name="index"/> draws in when none is set.
    /// </summary>
    /// <remarks>
    /// Wraps past the defaults, so any position lands.
    /// </remarks>
    public static ArgbColor ColorOf(int index)
        => Colors[(index % Colors.Length + Colors.Length) % Colors.Length];

    /// <summary>The fault a cursor carries, written as what it has - or nothing at all
    /// when its values meet the rules below.</summary>
    internal static string? Fault(PhasorCursor? cursor) => cursor switch
    {
        null => "a cursor that is none",
        { Name: not null } and var named => named.Outline switch
        {
            RegionOutline.Path => named.Color is { } color
                && !ArgbColor.TryParse(color, out _) ? $"a cursor colour of '{color}'"
                : RegionOutline.Fault(named.Outline),
            _ => "a cursor that is no path",
        },
        _ => "a cursor with no name",
    };
}
