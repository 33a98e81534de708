namespace Dravario.Gauss;

/// <summary>
/// How a polynomial is evaluated from its coefficients: Chebyshev expands on Chebyshev polynomials, Monomial
/// expands on the variable directly.
/// </summary>
public enum PolynomialBasis
{
    /// <summary>
    /// Chebyshev polynomials, p(x) = c₀ + c₁ T₁(x) + c₂ T₂(x) ….
    /// </summary>
    Chebyshev,

    /// <summary>
    /// p(x) = c₀ + c₁ x + c₂ x² ….
    /// </summary>
    Monomial,
}
