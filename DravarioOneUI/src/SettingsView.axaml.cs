/*
 * Settings control whose handler copies the bound view model's license key to the clipboard.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace Dravario.One.UI;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private async void CopyLicense(object? sender, RoutedEventArgs e)
    {
        // Skipped silently without a SettingsViewModel context or an attached top level exposing a
        // clipboard.
        if (DataContext is SettingsViewModel viewModel && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(viewModel.LicenseKey);
    }
}
