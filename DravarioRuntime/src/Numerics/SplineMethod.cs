namespace Dravario.Runtime.Numerics;

/// <summary>
/// Interpolation spline methods.
/// </summary>
public enum SplineMethod
{
    /// <summary>
    /// Natural spline is a method which assumes that the curve's second derivative vanish
    /// at the starting and ending point.
    /// </summary>
    Natural = 0,

    /// <summary>
    /// Spline with the parabolic termination.
    /// </summary>
    Parabolic = 1,

    /// <summary>
    /// Spline with the forth order interpolation.
    /// </summary>
    ForthOrder = 2,

    /// <summary>
    /// Fritsch-Carlson method that which monotonically increase data into a monotonic spline.
    /// </summary>
    FritschCarlson = 3,

    /// <summary>
    /// Linear interpolation into a monotonic spline.
    /// </summary>
    Linear = 4
}
