/*
 * Immutable value holding three fitted quantities, each paired with its own error.
 */
namespace Dravario.One.Flim
{
    public readonly record struct FitComponent(
        double Lifetime, double LifetimeError,
        double Amplitude, double AmplitudeError,
        double Fraction, double FractionError);
}
