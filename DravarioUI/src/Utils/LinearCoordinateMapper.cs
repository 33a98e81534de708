namespace Dravario.UI.Utils;

/// <summary>
/// Maps fromA..fromB linearly onto toA..toB; either range may run backwards.
/// </summary>
public class LinearCoordinateMapper : ICoordinateMapper
{
    private readonly double _fromA;
    private readonly double _toA;
    private readonly double _scale;

    public LinearCoordinateMapper(double fromA, double fromB, double toA, double toB)
    {
        _fromA = fromA;
        _toA = toA;
        _scale = (toB - toA) / (fromB - fromA);
    }

    public double Map(double x) => _toA + (x - _fromA) * _scale;
}
