using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Input;

namespace Dravario.One.UI;

// The keyboard reference: shortcuts listed in groups, each row pairing an already
// modifier-qualified key label with what it does. Escape closes the window.
public partial class KeysWindow : Window
{
    public KeysWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the given groups in order. The parameterless constructor leaves the list unset.
    /// </summary>
    public KeysWindow(string title, IReadOnlyList<KeyGroup> groups) : this()
    {
        Title = title;
        Groups.ItemsSource = groups;
    }

    /// <summary>
    /// Empty when nothing was assigned, so callers never get null.
    /// </summary>
    public IReadOnlyList<KeyGroup> Shown => Groups.ItemsSource as IReadOnlyList<KeyGroup> ?? [];

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
