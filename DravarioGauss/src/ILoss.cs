namespace Dravario.Gauss;

/// <summary>
/// A loss function evaluated at s.
/// </summary>
public interface ILoss
{
    /// <summary>The loss and its derivatives at s.</summary>
    (double Value, double Weight, double Curvature) Evaluate(double s);
}
