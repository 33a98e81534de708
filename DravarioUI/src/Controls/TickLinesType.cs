/*
 * Enumerates the choice of tick lines: major only, minor only, or all.
 */
namespace Dravario.UI.Controls;

public enum TickLinesType
{
    Major,
    Minor,
    All,
}
