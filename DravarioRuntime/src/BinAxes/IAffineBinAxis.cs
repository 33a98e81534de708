/*
 * Exposes the packed affine bin mapping of axes that can express one.
 */
namespace Dravario.Runtime.BinAxes;

internal interface IAffineBinAxis
{
    AffineBinMap Map { get; }
}
