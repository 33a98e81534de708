namespace Dravario.UI.Plot;

/// <summary>
/// An enum that specifies the display style of a plot item.
/// </summary>
public enum PlotItemStyle
{
    /// <summary>
    /// The values are connected with line segments.
    /// </summary>
    Polyline,
    /// <summary>
    /// The values are connected with staircase lines.
    /// </summary>
    Stairs,
    Lines
}
