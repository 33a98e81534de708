/*
 * Holds a model's settings: time windows, IRF or response, reference, background and shift
 * guesses, lifetime guesses and a spectrum grid. Effective clears the settings that the chosen
 * Kind ignores. Fault checks the rest in a fixed order and returns the first problem phrase, or
 * null.
 */
using System;
using System.Linq;
using Dravario.Forky;

namespace Dravario.One.Flim;

public sealed record FlimModel
{
    public const int MaxLifetimes = 6;
    public static ValueList<LifetimeGuess> One { get; } = new( Array.Empty<LifetimeGuess>() );

    /// <summary>
    /// A new model starts with the shared empty lifetime list and the default spectrum grid.
    /// </summary>
    public FlimModel()
    {
        Lifetimes = One;
        Spectrum = SpectrumGrid.Default;
    }

    public ModelKind Kind { get; init; }

    public TimeWindow? Background { get; init; }
    public TimeWindow? Tail { get; init; }
    public TimeWindow? Window { get; init; }

    public FlimIrf? Irf { get; init; }
    public RecordingReference? Response { get; init; }
    public double? ResponseFloor { get; init; }
    public double Reference { get; init; }
    public bool ReferenceFree { get; init; }

    public ParameterGuess? Beta { get; init; }
    public ParameterGuess? Shift { get; init; }
    public ValueList<LifetimeGuess> Lifetimes { get; init; }
    public SpectrumGrid? Spectrum { get; init; }

    /// <summary>
    /// Tail drops the window, IRF, response, reference and shift. GaussIrf drops the background and
    /// tail windows and the response. Every other Kind drops those two windows and the IRF, and
    /// passes the response through Known.
    /// </summary>
    public FlimModel Effective()
    {
        return Kind switch
        {
            ModelKind.Tail => this with
            {
                Window = null,
                Irf = null,
                Response = null,
                ResponseFloor = null,
                Reference = 0,
                ReferenceFree = false,
                Shift = null
            },

            ModelKind.GaussIrf => this with
            {
                Background = null,
                Tail = null,
                Response = null,
                ResponseFloor = null,
                Reference = 0,
                ReferenceFree = false
            },

            _ => this with
            {
                Background = null,
                Tail = null,
                Irf = null,
                Response = Known( Response )
            }
        };
    }

    /// <summary>
    /// A reference without a FileGuid keeps everything except Relative. A reference with a FileGuid
    /// is rebuilt from that guid alone, with an empty string and null for the other arguments.
    /// </summary>
    private static RecordingReference? Known( RecordingReference? response )
    {
        if ( response is not { } reference )
            return null;

        return reference.FileGuid is null
            ? reference with { Relative = null }
            : new RecordingReference( "", null, reference.FileGuid );
    }

    internal static string? Fault( FlimModel model )
    {
        var window = FlimDisplay.Fault( model.Background ) ?? FlimDisplay.Fault( model.Tail ) ?? FlimDisplay.Fault( model.Window );
        if ( window != null )
            return window;

        if ( model.Irf is { } irf )
        {
            var error = FlimIrf.Fault( irf );
            if ( error != null )
                return error;
        }

        if ( model.ResponseFloor is { } floor && ( !( floor >= 0 ) || !double.IsFinite( floor ) ) )
            return $"a response's floor of {floor}";

        // NaN fails the >= 0 pattern, so it is reported here along with negative values, and the
        // IsFinite test catches infinity.
        if ( model.Reference is not ( >= 0 and var _ ) || !double.IsFinite( model.Reference ) )
            return $"a reference's lifetime of {model.Reference} ns";

        var beta = ParameterGuess.Fault( model.Beta, "background", "a channel", 0 );
        if ( beta != null )
            return beta;

        // The shift may be negative, so its floor is minus infinity, but its guess and any Min
        // must still be finite.
        var shift = ParameterGuess.Fault( model.Shift, "shift", "ns", double.NegativeInfinity );
        if ( shift != null )
            return shift;

        var spectrum = SpectrumGrid.Fault( model.Spectrum );
        if ( spectrum != null )
            return spectrum;

        if ( model.Lifetimes is not { } lifetimes )
            return "no lifetimes";

        // An empty list passes; otherwise the first failing lifetime's phrase is returned.
        return lifetimes.Count <= MaxLifetimes
            ? lifetimes.Select( Fault ).FirstOrDefault( f => f != null )
            : $"more than {MaxLifetimes} lifetimes";
    }

    /// <summary>
    /// For example, Guess 2 in [0.1, 10] passes, while a Min of 0 or an infinite Max fails.
    /// </summary>
    private static string? Fault( LifetimeGuess l )
    {
        return l.Min > 0 && l.Min <= l.Guess && l.Guess <= l.Max && double.IsFinite( l.Max )
            ? null
            : $"a lifetime of {l.Guess} ns in [{l.Min}, {l.Max}]";
    }
}
