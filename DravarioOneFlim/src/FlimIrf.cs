/*
 * Checks an IRF made of pieces. There must be at least one piece, and every piece needs a finite
 * Mu, a finite positive Sigma and Tau, and a finite non-negative Weight. The first piece's Weight
 * must be exactly 1.
 */
using System.Linq;
using Dravario.Forky;

namespace Dravario.One.Flim;

public sealed record FlimIrf( ValueList<IrfPiece> Pieces, string Root )
{
    internal static string? Fault( FlimIrf irf )
    {
        if ( irf.Pieces is not { } pieces || pieces.Count < 1 )
            return "an IRF of no pieces";

        return pieces.Any( p => !double.IsFinite( p.Mu ) || p.Sigma <= 0 || !double.IsFinite( p.Sigma )
                                || p.Tau <= 0 || !double.IsFinite( p.Tau ) || p.Weight < 0 || !double.IsFinite( p.Weight ) )
               || pieces[ 0 ].Weight != 1
            ? "an IRF's piece that cannot be"
            : null;
    }
}
