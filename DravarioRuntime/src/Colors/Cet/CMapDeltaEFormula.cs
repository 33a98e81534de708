/*
 * Selects a color-difference formula; members start at 1, so zero matches none.
 */
namespace Dravario.Runtime.Colors.Cet;

public enum CMapDeltaEFormula
{
    CIE76 = 1,
    CIEDE2000 = 2
}
