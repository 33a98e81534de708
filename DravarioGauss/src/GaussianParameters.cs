namespace Dravario.Gauss;

/// <summary>The mean and the standard deviation of a Gaussian.</summary>
public readonly record struct GaussianParameters(double Mu, double Sigma);
