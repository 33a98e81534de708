namespace Dravario.Gauss;

/// <summary>
/// The weight function robust estimation applies to each bin.
/// </summary>
public enum RobustWeight
{
    /// <summary>
    /// Tukey's biweight: a hard redescend past the scale, the outliers given zero influence.
    /// </summary>
    Bisquare,

    /// <summary>
    /// Andrews' sine wave: the sine of the standardized residual inside its clip, zero outside.
    /// </summary>
    Andrews,

    /// <summary>
    /// Cauchy's: a smooth redescending influence, decaying slower than the biweight's hard cut.
    /// </summary>
    Cauchy,

    /// <summary>
    /// The Fair weight.
    /// </summary>
    Fair,

    /// <summary>
    /// Huber's: 1 inside the scale, falling as its inverse outside.
    /// </summary>
    Huber,

    /// <summary>
    /// The logistic weight.
    /// </summary>
    Logistic,

    /// <summary>
    /// Talwar's hard trim: 1 inside the scale, zero outside it.
    /// </summary>
    Talwar,

    /// <summary>
    /// Welsch's exponential downweighting.
    /// </summary>
    Welsch,
}
