namespace Dravario.One.Flim;

/// <summary>
/// The stored result of a full-curve fit.
/// </summary>
public sealed record FitMap(
    int Width,
    int Height,
    string Root,
    double[] Lifetimes,
    float[][] Amplitudes, float[][] Errors,
    float[][] Shares, float[] Lifetime, float[] Sigma,
    int Fitted, int Failed);
