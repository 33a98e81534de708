using System;

namespace Dravario.UI.Utils;

/// <summary>
/// The inverse of <see cref="LogCoordinateMapper"/>: maps the linear fromA..fromB onto the
/// logarithmic domain toA..toB.
/// </summary>
public class ExpCoordinateMapper : ICoordinateMapper
{
    private readonly LinearCoordinateMapper _linear;

    public ExpCoordinateMapper(double fromA, double fromB, double toA, double toB)
    {
        _linear = new LinearCoordinateMapper(fromA, fromB, Math.Log10(toA), Math.Log10(toB));
    }

    public double Map(double x) => Math.Pow(10.0, _linear.Map(x));
}
