namespace Dravario.UI.Controls;

/// <summary>
/// The sides of a workspace a pane can be docked into.
/// </summary>
public enum PaneSide
{
    Left,
    Right,
    Bottom,
}
