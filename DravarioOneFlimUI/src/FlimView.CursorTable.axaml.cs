/*
 * Builds the phasor cursor table's visuals in code instead of markup. Static templates describe a
 * column-header cell, a pseudo-colour swatch button and a horizontal items panel. CursorRow builds
 * one row from bindings to the row item's properties. Every element takes its values from its data
 * context, so the same row and cell templates serve any item that exposes the bound names.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Dravario.One.UI;

namespace Dravario.One.Flim.UI;

using Orientation = Avalonia.Layout.Orientation;
#pragma warning disable AVLN3001

public partial class FlimView: UserControl, ITabMenus
{
    /// <summary>
    /// A 14 by 14 swatch button. Its Command is found through the nearest ItemsControl ancestor, so
    /// it only gets TintCommand when it sits inside an ItemsControl whose data context has that
    /// command. A click passes the item's Hex as the parameter. The Border's background is bound to
    /// PseudoColor, so the swatch shows that colour.
    /// </summary>
    private static readonly FuncDataTemplate<object> PseudoColorButtonTemplate = new FuncDataTemplate<object>((_, _) => new Button
    {
        Padding = new Thickness(3),
        [!Button.CommandProperty] = new Binding("DataContext.TintCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } },
        [!Button.CommandParameterProperty] = new Binding("Hex"),
        Content = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(2),
            [!Border.BackgroundProperty] = new Binding("PseudoColor"),
        },
    });

    /// <summary>
    /// A FuncTemplate builds a fresh StackPanel each time it is applied. Each items control
    /// therefore gets its own panel, since an Avalonia control can have only one parent at a time.
    /// </summary>
    private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// A header cell whose Width is bound to the item's Width, so a header can be sized to match
    /// its column. The "head" class lets styles target it, and the left margin of 12 offsets the
    /// text.
    /// </summary>
    private static readonly FuncDataTemplate<object> HeadTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock
    {
        Classes = { "head" },
        [!TextBlock.TextProperty] = new Binding("Name"),
        [!WidthProperty] = new Binding("Width"),
        Margin = new Thickness(12, 0, 0, 0),
    });

    /// <summary>
    /// One row of the phasor cursors' table: the name or its rename box, the numbers, and the
    /// pseudo-colour swatches.
    /// </summary>
    private static Control CursorRow() =>
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Panel
                    {
                        // The fixed width of 130 keeps the following number columns at the same x
                        // position in every row. The name text and the rename box share this
                        // panel, and their visibility is bound to IsRenaming and its negation, so
                        // only one of them shows at a time. The box's binding is OneWay, so typing
                        // in it does not write back to NewName.
                        Width = 130,
                        Children =
                        {
                            new TextBlock { Classes = { "name" }, [!TextBlock.TextProperty] = new Binding("Name"), [!IsVisibleProperty] = new Binding("!IsRenaming") },
                            new TextBox { Classes = { "rename" }, [!TextBox.TextProperty] = new Binding("NewName", BindingMode.OneWay), [!IsVisibleProperty] = new Binding("IsRenaming"), MinHeight = 0, Padding = new Thickness(2, 0)},
                        },
                    },
                    new TextBlock { Classes = { "number" }, [!TextBlock.TextProperty] = new Binding("GText"), },
                    new TextBlock { Classes = { "number" }, [!TextBlock.TextProperty] = new Binding("SText"), },
                    new TextBlock { Classes = { "number" }, [!TextBlock.TextProperty] = new Binding("LifetimesText"), },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("PseudoColors"),
                        [!OpacityProperty] = new Binding("Opacity"),
                        ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
                        ItemTemplate = new FuncDataTemplate<TableCell>((x,_) => new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    new Button
                                    {
                                        // Inside the item template the data context is the swatch
                                        // item, so the command is taken from the enclosing
                                        // ItemsControl's data context, while the parameter is the
                                        // item's own Hex.
                                        Padding = new Thickness(3),
                                        [!Button.CommandProperty] = new Binding("DataContext.TintCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } },
                                        [!Button.CommandParameterProperty] = new Binding("Hex"),
                                        Content = new Border
                                        {
                                            Width = 14,
                                            Height = 14,
                                            CornerRadius = new CornerRadius(2),
                                            [!Border.BackgroundProperty] = new Binding("PseudoColor"),
                                        },
                                    },
                                },
                            },
                            false)
                    },
                },
            };
}
