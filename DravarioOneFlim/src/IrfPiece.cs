/*
 * Immutable value of four doubles, compared by value as a record struct.
 */
namespace Dravario.One.Flim
{
    public readonly record struct IrfPiece(double Mu, double Sigma, double Tau, double Weight);
}
