namespace Dravario.Runtime.Colors;

/// <summary>
/// Standard illuminant white point.
/// https://en.wikipedia.org/wiki/Standard_illuminant
/// </summary>
public enum WhitePoint
{
    /// <summary>
    /// D65 - noon day sun.
    /// </summary>
    D65,

    /// <summary>
    /// D50 - horizon light.
    /// </summary>
    D50,

    /// <summary>
    /// E - equal energy.
    /// </summary>
    E
}
