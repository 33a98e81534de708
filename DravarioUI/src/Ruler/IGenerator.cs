/*
 * Declares a tick source with settable Limits and a read-only array of Tick values.
 */
namespace Dravario.UI.Ruler;

public interface IGenerator
{
    Tick[] Ticks { get; }
    Limits Limits { get; set; }
}
