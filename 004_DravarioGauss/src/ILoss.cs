namespace Dravario.Gauss;

/// <summary>
/// A loss function evaluated at s.
/// </summary>
public interface ILoss
{
    /// <summary>The loss and its derivatives at s.</summary>
    (double, double, double) Evaluate(double s);
}
