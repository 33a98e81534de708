namespace Dravario.One.Flim;

/// <summary>
/// The expected counts of a fit and its residuals.
/// </summary>
/// <param name="Expected">The expected counts.</param>
/// <param name="Residuals">The residuals.</param>
public sealed record FitCurve(double[] Expected, double[] Residuals);
