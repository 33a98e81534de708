/*
 * Shows an about dialog. The second constructor fills the named controls from the build details
 * and hides the flavor and license lines when their strings are empty. Pressing Escape closes the
 * window, and two click handlers open web pages.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

public partial class AboutWindow : Window
{
    public AboutWindow() => InitializeComponent();

    /// <summary>
    /// Chains to the parameterless constructor first, so the named controls exist before they are
    /// assigned.
    /// </summary>
    public AboutWindow(string flavor, string version, string hash, string date,
        IImage? icon, string license = "") : this()
    {
        Title      = $"About {Product.Title(flavor)}";
        Flavor.Text = flavor;
        Flavor.IsVisible = flavor.Length > 0;
        // For example, version "2.1" with hash "ab12" gives "Version 2.1 (ab12)", and an empty
        // hash drops the parentheses.
        Build.Text = hash.Length > 0 ? $"Version {version} ({hash})" : $"Version {version}";
        Date.Text  = date;
        License.Text = license;
        License.IsVisible = license.Length > 0;
        Picture.Source = icon;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) Close();
    }

    private void Site(object? sender, RoutedEventArgs e) 
        => Open("https://www.dravario.example/");

    private void Support(object? sender, RoutedEventArgs e) 
        => Open("https://www.dravario.example/support/");

    private void Open(string url) => Launcher.LaunchUriAsync(new Uri(url));
}
