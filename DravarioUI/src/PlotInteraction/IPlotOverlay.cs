/*
 * Declares a plot overlay contract that exposes only a read-only string identifier.
 */
namespace Dravario.UI.PlotInteraction;

public interface IPlotOverlay
{
    string Id { get; }
}
