/*
 * Drives the shell window headlessly. A Flavor pointed at a temporary folder builds the services
 * and then the window, whose DataContext is the ShellViewModel. The tests run native menu commands
 * to check tab opening and reuse, the window title, and a theme change reaching Settings, the view
 * model and the application. They also check that a tab's own menu rows and key bindings come and
 * go with the selection, and that an unreadable settings file becomes the shell's last error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Dravario.One.Kernel;
using Dravario.One.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.Shell;

public class ShellWindowTests
{
    /// <summary>
    /// Folder and Profiles point into the temporary folder, so each test starts with empty data.
    /// The third test places settings.json under the data folder.
    /// </summary>
    static Flavor Flavor(TempFolder temp, params IFeatureModule[] modules) =>
        new(modules, typeof(ShellWindowTests).Assembly, new Uri("avares://DravarioOne/Assets/icon.png"))
        {
            Folder = temp.File("data"),
            Profiles = temp.File("profiles"),
        };

    /// Runs what the loops posted to the UI thread until the condition holds (five seconds at most).
    static bool Eventually(Func<bool> condition)
    {
        // Polling runs queued UI-thread work, then sleeps briefly so background loops can post
        // more. On timeout it returns false, so the assertion fails instead of hanging.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                return false;
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>
    /// Single throws when a header is missing or repeated, so a menu change shows up here. Headers
    /// keep their underscore access-key markers.
    /// </summary>
    static NativeMenuItem Row(NativeMenu menu, string menuHeader, string rowHeader) =>
        menu.Items.OfType<NativeMenuItem>().Single(m => m.Header == menuHeader)
            .Menu!.Items.OfType<NativeMenuItem>().Single(r => r.Header == rowHeader);

    [AvaloniaFact]
    public void TheSettingsRowOpensItsTabAndAThemeChangeReachesSettingsAndTheApplication()
    {
        using var temp = new TempFolder();
        var flavor = Flavor(temp);
        using var services = flavor.Build();
        var window = flavor.Window([]);
        window.Show();
        var shell = (ShellViewModel)window.DataContext!;
        Assert.Equal("Dravario One", window.Title);

        var settingsRow = Row(NativeMenu.GetMenu(window)!, "_Tools", "_Settings");
        settingsRow.Command!.Execute(settingsRow.CommandParameter);
        var tab = Assert.Single(shell.Tabs);
        Assert.Same(tab, shell.Selected);
        // The selected tab's name is placed before the application name in the title.
        Assert.Equal("Settings — Dravario One", window.Title);
        // A second time shows the same tab.
        settingsRow.Command.Execute(settingsRow.CommandParameter);
        Assert.Single(shell.Tabs);

        var view = Assert.IsType<SettingsView>(tab.View);
        // Settings take the new theme at once, but the shell sees it only after posted UI work
        // runs, hence Eventually.
        view.FindControl<ComboBox>("ThemeBox")!.SelectedIndex = (int)Theme.Dark;
        Assert.Equal(Theme.Dark, services.GetRequiredService<Settings>().Theme);
        Assert.True(Eventually(() => shell.Theme == Theme.Dark));
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);

        window.Close();
        // Closing completes asynchronously, after which the shell holds no tabs.
        Assert.True(Eventually(() => !window.IsVisible));
        Assert.Empty(shell.Tabs);
        // Application.Current is shared by the headless tests, so the theme is put back.
        Application.Current.RequestedThemeVariant = ThemeVariant.Default;
    }

    /// A tool whose page brings menu rows of its own.
    sealed class Sheet : TextBlock, ITabMenus
    {
        public IReadOnlyList<NativeMenuItem> Load { get; } = [new("Load sheet")];
        public IReadOnlyList<NativeMenuItem> Export { get; } = [];
        public IReadOnlyList<NativeMenuItem> Edit { get; } = [new("Undo sheet") { Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { }), Gesture = Avalonia.Input.KeyGesture.Parse("Ctrl+Z") }];
        public NativeMenuItem Menu { get; } = new("Sheet") { Menu = [new NativeMenuItem("Sort")] };
    }

    sealed class SheetModule : IFeatureModule
    {
        public string Name => "Sheet";
        /// <summary>
        /// Registering a Tool singleton is enough for a row named after it to appear under _Tools.
        /// </summary>
        public void ConfigureServices(IServiceCollection services) => services.AddSingleton(new Tool("Sheet", _ => new Sheet()));
    }

    [AvaloniaFact]
    public void TheSelectedTabsRowsJoinTheMenuAndLeaveWithTheSelection()
    {
        using var temp = new TempFolder();
        var flavor = Flavor(temp, new SheetModule());
        using var services = flavor.Build();
        var window = flavor.Window([]);
        var shell = (ShellViewModel)window.DataContext!;
        string[] Headers() => [.. NativeMenu.GetMenu(window)!.Items.OfType<NativeMenuItem>().Select(m => m.Header!)];

        var sheetRow = Row(NativeMenu.GetMenu(window)!, "_Tools", "Sheet");
        sheetRow.Command!.Execute(sheetRow.CommandParameter);
        // The tab's own menu sits between _File and _Edit.
        Assert.Equal(["_File", "Sheet", "_Edit", "_Tools", "_Help"], Headers());
        Assert.NotNull(Row(NativeMenu.GetMenu(window)!, "_File", "Load sheet"));
        Assert.Contains(window.KeyBindings, k => k.Gesture.ToString() == "Ctrl+Z");

        // Selecting Settings removes the sheet's menu, its _Edit menu and its Ctrl+Z binding.
        shell.OpenToolCommand.Execute(shell.Settings);
        Assert.Equal(["_File", "_Tools", "_Help"], Headers());
        Assert.DoesNotContain(window.KeyBindings, k => k.Gesture.ToString() == "Ctrl+Z");

        // Back on the sheet, its rows join again.
        shell.Selected = shell.Tabs[0];
        Assert.Equal(["_File", "Sheet", "_Edit", "_Tools", "_Help"], Headers());
    }

    [AvaloniaFact]
    public void AnUnreadableSettingsFileIsTheWindowsNote()
    {
        using var temp = new TempFolder();
        // Unreadable content makes Settings record a LoadError, and the window must show that same
        // error as LastError.
        Directory.CreateDirectory(temp.File("data"));
        File.WriteAllText(temp.File("data/settings.json"), "not settings");
        var flavor = Flavor(temp);
        using var services = flavor.Build();
        var fault = services.GetRequiredService<Settings>().LoadError;

        var window = flavor.Window([]);

        Assert.NotNull(fault);
        Assert.Equal(fault, ((ShellViewModel)window.DataContext!).LastError);
    }
}
