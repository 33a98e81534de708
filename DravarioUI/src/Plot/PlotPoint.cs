namespace Dravario.UI.Plot;

/// <summary>
/// One data point of a series, in domain units.
/// </summary>
public readonly record struct PlotPoint(double X, double Y);
