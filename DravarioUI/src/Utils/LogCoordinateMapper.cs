using System;

namespace Dravario.UI.Utils;

/// <summary>
/// Maps a logarithmic domain fromA..fromB onto the linear toA..toB, so each decade gets the same
/// length.
/// </summary>
public class LogCoordinateMapper : ICoordinateMapper
{
    private readonly LinearCoordinateMapper _linear;

    public LogCoordinateMapper(double fromA, double fromB, double toA, double toB)
    {
        _linear = new LinearCoordinateMapper(Math.Log10(fromA), Math.Log10(fromB), toA, toB);
    }

    public double Map(double x) => _linear.Map(Math.Log10(x));
}
