namespace Dravario.Gauss;

/// <summary>
/// How the least-squares step is solved.
/// </summary>
public enum LeastSquaresMethod
{
    /// <summary>
    /// Singular value decomposition.
    /// </summary>
    Svd,

    /// <summary>
    /// QR decomposition.
    /// </summary>
    Qr,

    /// <summary>
    /// Normal equations.
    /// </summary>
    NormalEquations,
}
