/*
 * A user control whose visual content is loaded from its paired XAML markup when it is
 * constructed, exposing a collection of items and a selected item as styled properties.
 * SelectedItem binds two-way by default, so a selection made inside the control flows back to a
 * bound source without an explicit Mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Collections;

namespace Dravario.UI.Controls;

public partial class SegmentedControl : UserControl
{
    /// <summary>
    /// No default value is registered, so ItemsSource is null until it is set or bound.
    /// </summary>
    public static readonly StyledProperty<IEnumerable> ItemsSourceProperty
        = AvaloniaProperty.Register<SegmentedControl, IEnumerable>(nameof(ItemsSource));

    public static readonly StyledProperty<object?> SelectedItemProperty
        = AvaloniaProperty.Register<SegmentedControl, object?>(nameof(SelectedItem), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public IEnumerable ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value); 
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public SegmentedControl() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
