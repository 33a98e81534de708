using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Metadata;

namespace Dravario.UI.Controls;

/// <summary>
/// Lays a <see cref="WorkspaceLayout"/> out: splits become grids with splitters between their
/// shown parts, a group of one panel is that panel, a group of more is a tab per panel. Panels are
/// the controls in <see cref="Panels"/>, found by Name; hidden parts and unknown names are left out.
/// </summary>
public class WorkspaceHost : Decorator
{
    public static readonly StyledProperty<WorkspaceLayout?> LayoutProperty =
        AvaloniaProperty.Register<WorkspaceHost, WorkspaceLayout?>(nameof(Layout));

    static WorkspaceHost()
    {
        LayoutProperty.Changed.AddClassHandler<WorkspaceHost>((host, _) => host.Rebuild());
    }

    public WorkspaceHost()
    {
        Panels.CollectionChanged += (_, _) => Rebuild();
    }

    public WorkspaceLayout? Layout
    {
        get => GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    [Content]
    public Avalonia.Controls.Controls Panels { get; } = [];

    private void Rebuild()
    {
        Child = null;
        // Each panel leaves the tree it was placed in, so it can be placed again.
        foreach (var panel in Panels)
        {
            switch (panel.Parent)
            {
                case Panel parent: parent.Children.Remove(panel); break;
                case ContentControl parent: parent.Content = null; break;
                case Decorator parent: parent.Child = null; break;
            }
        }
        Child = Layout is { } layout ? Build(layout) : null;
    }

    private Control? Build(WorkspaceLayout layout) => layout switch
    {
        WorkspaceLayout.Split split => Build(split),
        WorkspaceLayout.Group group => Build(group),
        _ => null,
    };

    private Control Build(WorkspaceLayout.Split split)
    {
        var grid = new Grid();
        bool across = split.Orientation == Orientation.Horizontal;
        foreach (var part in split.Parts.Where(p => !p.Hidden))
        {
            if (grid.Children.Count > 0)
                Add(grid, across, GridLength.Auto, new GridSplitter
                {
                    ResizeDirection = across ? GridResizeDirection.Columns : GridResizeDirection.Rows,
                    [across ? WidthProperty : HeightProperty] = 4.0,
                });
            Add(grid, across, part.Size, Build(part.Layout) ?? new Panel());
        }
        return grid;
    }

    private static void Add(Grid grid, bool across, GridLength size, Control child)
    {
        if (across)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(size));
            Grid.SetColumn(child, grid.ColumnDefinitions.Count - 1);
        }
        else
        {
            grid.RowDefinitions.Add(new RowDefinition(size));
            Grid.SetRow(child, grid.RowDefinitions.Count - 1);
        }
        grid.Children.Add(child);
    }

    private Control? Build(WorkspaceLayout.Group group)
    {
        var panels = group.Panels
            .Select(name => Panels.FirstOrDefault(p => p.Name == name))
            .OfType<Control>()
            .ToList();
        if (panels.Count <= 1) return panels.FirstOrDefault();
        var tabs = new TabControl();
        foreach (var panel in panels)
            tabs.Items.Add(new TabItem { Header = panel.Tag ?? panel.Name, Content = panel });
        return tabs;
    }
}
