/*
 * Declares a single function that maps one double coordinate to another double.
 */
namespace Dravario.UI.Utils;

public interface ICoordinateMapper
{
    double Map(double x);
}
