/*
 * Builds the main window in code over a ShellViewModel and keeps it in step with it. Create sets
 * up the bindings, the drop handler and the first menu, and OnShellChanged then reapplies the
 * theme or rebuilds the menu as the view model's properties change. ShowMenu rebuilds the whole
 * native menu each time, records every NativeMenu it makes in _menus so the next rebuild can empty
 * them first, and turns the rows' gestures into window key bindings. Closing takes two passes: the
 * first close is cancelled while CloseTabs asks the shell, and only the Close call made after
 * every tab agrees goes through.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Dravario.Forky;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

/// <summary>The main window: the menu, the launch's note or the last error, and the tab strip, all over a
/// <see cref="ShellViewModel"/>.</summary>
public sealed class ShellWindow : Window {
    private readonly Action? _about;
    private readonly List<NativeMenu> _menus = [];
    /// <summary>
    /// _closing is true while CloseAll runs, so more close requests don't start a second round;
    /// _closed lets the final Close get past OnClosing.
    /// </summary>
    private bool _closing, _closed;

    private ShellWindow(Action? about) => _about = about;

    /// <summary>
    /// Valid only once Create has set DataContext, and every window comes from Create.
    /// </summary>
    private ShellViewModel Shell => (ShellViewModel)DataContext!;

    /// <summary>The window over the services, titled for <paramref name="suffix"/>; without
    /// <paramref name="about"/> Help has no About row.</summary>
    public static ShellWindow Create(string suffix, IServiceProvider services, Action? about, Bitmap icon) {
        ShellWindow window = new(about) { Icon = new WindowIcon(icon), Width = 1280, Height = 820 };
        // The bridge posts actions from the kernel loop onto Avalonia's UI thread.
        var shell = new ShellViewModel(Product.Title(suffix), services, new ShellDialogs(window),
            loop => new UiBridge(loop, a => Dispatcher.UIThread.Post(a)));
        window.DataContext = shell;
        window.Bind(TitleProperty, new Binding(nameof(ShellViewModel.Title)));

        TextBlock error = new() { Margin = new(12, 6), TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(ShellViewModel.LastError)) };
        // The error row is hidden whenever LastError is null.
        error.Bind(IsVisibleProperty, new Binding(nameof(ShellViewModel.LastError)) { Converter = ObjectConverters.IsNotNull });
        // Taken as an observable, so the colour follows the resource when it changes.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("DravarioRed"));

        TabControl tabs = new() {
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(ShellViewModel.Tabs)),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding(nameof(ShellViewModel.Selected)) { Mode = BindingMode.TwoWay },
            ItemTemplate = new FuncDataTemplate<ShellTab>((tab, _) => new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = {
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(ShellTab.Header)) },
                    new Button { Content = "×", Padding = new(6, 0), Background = Avalonia.Media.Brushes.Transparent, [!Button.CommandProperty] = new Binding(nameof(ShellTab.CloseCommand)) },
                },
            }),
            ContentTemplate = new FuncDataTemplate<ShellTab>((tab, _) => tab?.View),
        };
        // Fluent's headers are page titles; here they are a strip of names.
        tabs.Resources["TabItemHeaderFontSize"] = 15d;

        DockPanel page = new();
        // Elsewhere the menu is drawn inside the window; on macOS the system menu bar shows the
        // NativeMenu set on the window.
        if (!OperatingSystem.IsMacOS())
            page.Children.Add(new NativeMenuBar { [DockPanel.DockProperty] = Dock.Top });
        error[DockPanel.DockProperty] = Dock.Top;
        page.Children.Add(error);
        page.Children.Add(tabs);
        window.Content = page;

        // The menu is built once here; after that, only Selected and Recent changes rebuild it.
        ShowTheme(shell.Theme);
        window.ShowMenu();
        shell.PropertyChanged += window.OnShellChanged;
        shell.ExitRequested += window.Close;

        DragDrop.SetAllowDrop(window, true);
        window.AddHandler(DragDrop.DropEvent, (_, e) => {
            // Dropped items without a local path are skipped, and the rest are opened together.
            if (e.DataTransfer.TryGetFiles() is { } files)
                shell.OpenFiles([.. files.Select(f => f.TryGetLocalPath()).OfType<string>()]);
        });
        return window;
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e) {
        // A new selection brings another tab's rows, and Recent feeds the Open Recent list, so
        // both need a fresh menu.
        if (e.PropertyName == nameof(ShellViewModel.Theme))
            ShowTheme(Shell.Theme);
        else if (e.PropertyName is nameof(ShellViewModel.Selected) or nameof(ShellViewModel.Recent))
            ShowMenu();
    }

    /// <summary>The one appearance for every window of the application.</summary>
    private static void ShowTheme(Kernel.Theme theme) {
        // Any other Theme value leaves the variant to the platform default.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = theme switch {
                Kernel.Theme.Light => ThemeVariant.Light,
                Kernel.Theme.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
    }

    /// <summary>Builds the menu again from the shell and the selected tab's own rows.</summary>
    private void ShowMenu() {
        var shell = Shell;
        // The tab's rows belong to the tab; they leave the old menus before joining the new ones.
        foreach (var old in _menus)
            old.Items.Clear();
        _menus.Clear();
        // Null when nothing is selected or the view has no menus of its own; then only the shell's
        // menus appear.
        var tab = shell.Selected?.View as ITabMenus;

        // Each New row passes its type as the command parameter, and each recent row passes a
        // one-path list to OpenFilesCommand.
        var file = Menu("_File",
            [.. shell.Types.Select(t => Row(MenuText.Label("_New ") + MenuText.Literal(t.Name), shell.NewCommand, t)),
             Row(MenuText.Label("_Open…"), shell.OpenCommand, gesture: "Ctrl+O"),
             Menu("Open _Recent", [.. shell.Recent.Select(path => Row(MenuText.Literal(path), shell.OpenFilesCommand, (IReadOnlyList<string>)[path]))]),
             .. tab?.Load ?? [],
             new NativeMenuItemSeparator(),
             Row(MenuText.Label("_Save"), shell.SaveCommand, gesture: "Ctrl+S"),
             Row(MenuText.Label("Save _As…"), shell.SaveAsCommand, gesture: "Ctrl+Shift+S"),
             .. tab?.Export ?? [],
             Row(MenuText.Label("_Close"), shell.CloseCommand, gesture: "Ctrl+W"),
             new NativeMenuItemSeparator(),
             Row(MenuText.Label("E_xit"), shell.ExitCommand)]);
        List<NativeMenuItem> root = [file];
        if (tab is not null) {
            root.Add(tab.Menu);
            // Edit and View appear only when the tab gives them rows, while the tab's own menu is
            // always shown.
            if (tab.Edit.Count > 0)
                root.Add(Menu("_Edit", tab.Edit));
            if (tab.View.Count > 0)
                root.Add(Menu("_View", tab.View));
        }
        root.Add(Menu("_Tools", [.. shell.Tools.Select(t => Row(MenuText.Literal(t.Name), shell.OpenToolCommand, t)), Row(MenuText.Label("_Settings"), shell.OpenToolCommand, shell.Settings)]));
        // Help is built from the shell's items, then the tab's, then About; when none of them
        // exists, the menu is left out.
        List<NativeMenuItemBase> help = [.. shell.HelpItems.Select(h => h.Make(this)), .. tab?.Help ?? []];
        if (_about is { } about) {
            NativeMenuItem row = new(MenuText.Label("_About"));
            row.Click += (_, _) => about();
            help.Add(row);
        }
        if (help.Count > 0)
            root.Add(Menu("_Help", help));

        var menu = new NativeMenu();
        // The root is recorded too, so its items are cleared on the next rebuild.
        _menus.Add(menu);
        foreach (var item in root)
            menu.Items.Add(item);
        NativeMenu.SetMenu(this, menu);

        // The menu bar only shows a row's keys; the window answers them.
        KeyBindings.Clear();
        // Rows reaches rows nested in submenus, the tab's included, so their gestures work as
        // well; a row lacking a gesture or a command gets no binding.
        foreach (var row in Rows(menu))
            if (row is { Gesture: { } keys, Command: { } command })
                KeyBindings.Add(new KeyBinding { Gesture = keys, Command = command, CommandParameter = row.CommandParameter });
    }

    /// <summary>
    /// Separators drop out through OfType, and a row with a submenu stands for its children, not
    /// for itself.
    /// </summary>
    private static IEnumerable<NativeMenuItem> Rows(NativeMenu menu) =>
        menu.Items.OfType<NativeMenuItem>().SelectMany(r => r.Menu is { } sub ? Rows(sub) : [r]);

    private NativeMenuItem Menu(string label, IEnumerable<NativeMenuItemBase> rows) {
        var menu = new NativeMenu();
        // Every submenu is recorded so the next ShowMenu can detach its rows.
        _menus.Add(menu);
        foreach (var row in rows)
            menu.Items.Add(row);
        return new(MenuText.Label(label)) { Menu = menu };
    }

    private static NativeMenuItem Row(string header, System.Windows.Input.ICommand command, object? parameter = null, string? gesture = null) =>
        new(header) { Command = command, CommandParameter = parameter, Gesture = gesture is null ? null : KeyGesture.Parse(gesture) };

    /// <summary>Closing waits for every tab to agree; the window then closes for good and the shell goes.</summary>
    protected override void OnClosing(WindowClosingEventArgs e) {
        base.OnClosing(e);
        // A close that is already cancelled elsewhere is left alone.
        if (_closed || e.Cancel)
            return;
        // The first close always waits; CloseTabs calls Close again once every tab agrees.
        e.Cancel = true;
        if (!_closing)
            _ = CloseTabs();
    }

    private async Task CloseTabs() {
        _closing = true;
        try {
            // False leaves the window open, and resetting _closing lets the user try to close
            // again.
            if (await Shell.CloseAll()) {
                _closed = true;
                // Unhooked before Close and Dispose, so no later shell change reaches this
                // window's theme or menu.
                Shell.PropertyChanged -= OnShellChanged;
                Close();
                Shell.Dispose();
            }
        } finally {
            _closing = false;
        }
    }
}
