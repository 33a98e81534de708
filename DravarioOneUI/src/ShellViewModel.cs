using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Dravario.Forky;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

/// <summary>The window: one tab per open document or device, plus the tool tabs.</summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    /// <summary>The product, as the tab strip shows it.</summary>
    public string Flavor { get; }
    public bool IsDemo { get; }
    /// <summary>What File ▸ New offers.</summary>
    public IReadOnlyList<DocumentType> Types => _documents.Types;

    /// <summary>Tools the file formats bring. What is in the set is decided where it is built.</summary>
    public IReadOnlyList<Tool> Tools { get; }
    /// <summary>The Settings window’s command.</summary>
    public Tool Settings { get; }
    /// <summary>The Help menu’s items; empty when none are registered.</summary>
    public IReadOnlyList<HelpItem> HelpItems { get; }

    /// <summary>Raised when the user chooses Exit.</summary>
    public event Action? ExitRequested;

    private readonly IServiceProvider _services;
    private readonly DocumentList _documents;
    private readonly DocumentView[] _views;
    private readonly DeviceView[] _deviceViews;
    private readonly IShellDialogs _dialogs;
    private readonly Func<TickLoop, UiBridge> _bridge;
    private readonly UiBridge _appBridge;
    /// <summary>What the launch’s notices said, or nothing.</summary>
    private readonly string? _notice;

    public ObservableCollection<ShellTab> Tabs { get; } = [];

    public ShellViewModel(
        string flavor,
        IServiceProvider services,
        IShellDialogs dialogs,
        Func<TickLoop, UiBridge> bridge)
    {
        Flavor = flavor;
        Title = flavor;
        _services = services;
        _documents = services.GetRequiredService<DocumentList>();
        _views = services.GetServices<DocumentView>().ToArray();
        _deviceViews = services.GetServices<DeviceView>().ToArray();
        _dialogs = dialogs;
        _bridge = bridge;
        IsDemo = services.GetRequiredService<Edition>().IsDemo;
        Tools = [.. services.GetServices<Tool>()];
        HelpItems = [.. services.GetServices<HelpItem>()];
        var loop = services.GetRequiredService<AppKernel>().Loop;
        var settings = services.GetRequiredService<Settings>();
        Theme = settings.Theme;
        var entitlements = services.GetRequiredService<Entitlements>();
        Settings = new("Settings", _ => new SettingsView { DataContext = new SettingsViewModel(settings, entitlements, bridge(loop)) });
        _appBridge = bridge(loop);
        _appBridge.Watch(_documents.ListVar, open => ShowDocuments([.. _documents]));
        _appBridge.Watch(services.GetRequiredService<DeviceList>().ListVar, open => ShowDevices(open ?? []));
        _appBridge.Watch(_documents.Recent.ListVar, r => Recent = r ?? []);
        _appBridge.Watch(settings.ThemeVar, t => Theme = t);

        // Several notices become one message, one per line. With none, the note is null.
        _notice = services.GetRequiredService<Notices>().Said is { Count: > 0 } notes
            ? string.Join("\n", notes)
            : null;
        LastError = _notice;
    }

    /// <summary>
    /// For example, a tab headed "Report" gives "Report — " followed by the product.
    /// </summary>
    private void ShowTitle() =>
        Title = Selected is { } tab ? $"{tab.Header} — {Flavor}" : Flavor;

    private bool HasTab => Selected is not null;
    private bool HasDocument => Selected?.Document is not null;
    /// <summary>
    /// The demo edition keeps Save and Save As disabled even with a document selected.
    /// </summary>
    private bool CanSave => HasDocument && !IsDemo;

    /// <summary>The active tab.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(SaveAsCommand), nameof(CloseCommand))]
    private ShellTab? _selected;
    /// <summary>The window title: the product and, once there is one, the active tab.</summary>
    [ObservableProperty] private string _title;
    /// <summary>The launch’s note, or what the last open or save found wrong.</summary>
    [ObservableProperty] private string? _lastError;
    /// <summary>What File ▸ Open Recent offers; the bridge carries every change to here.</summary>
    [ObservableProperty] private IReadOnlyList<string> _recent = [];
    /// <summary>The appearance: one for every window, whoever changes it.</summary>
    [ObservableProperty] private Theme _theme;

    partial void OnSelectedChanged(ShellTab? value) => ShowTitle();

    [RelayCommand]
    private void New(DocumentType type) => Show(_documents.Add(type));

    [RelayCommand]
    private async Task Open()
    {
        var path = await _dialogs.PickOpen(Types);
        if (path is not null)
            OpenFiles([path]);
    }

    /// <summary>Opens each file and shows it. One command gathers its losses into one message.</summary>
    [RelayCommand]
    public void OpenFiles(IReadOnlyList<string> paths)
    {
        var failed = new List<string>();
        foreach (var path in paths)
            try
            {
                Show(_documents.Open(path));
            }
            catch (Exception x) when (x is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException)
            {
                failed.Add($"{Path.GetFileName(path)} did not open: {x.Message}");
            }
        // When nothing failed, the launch's note comes back instead of an older error. Exceptions
        // outside the listed types end the loop and skip the remaining paths.
        LastError = failed.Count > 0 ? string.Join("\n", failed) : _notice;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task Save() => Store(Selected!.Document!, Selected!.Document!.FullName);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAs() => Store(Selected!.Document!, null);

    [RelayCommand(CanExecute = nameof(HasTab))]
    private Task Close() => CloseTab(Selected!);

    /// <summary>Opens the tool, or shows the tab it already has.</summary>
    [RelayCommand]
    private void OpenTool(Tool tool)
    {
        // A tool has at most one tab.
        var tab = Tabs.FirstOrDefault(t => t.Tool == tool);
        if (tab is null)
        {
            tab = new(tool.Make(_services), CloseTab, tool: tool);
            Tabs.Add(tab);
        }
        Selected = tab;
    }

    [RelayCommand]
    private void Exit() => ExitRequested?.Invoke();

    /// <summary>Asks to close every tab, as at shutdown; whether all were closed.</summary>
    public async Task<bool> CloseAll()
    {
        // The copy is needed because each closed tab is removed from Tabs. The loop stops at the
        // first refusal, and the tabs before it stay closed.
        foreach (var tab in Tabs.ToArray())
            if (!await CloseTab(tab))
                return false;
        return true;
    }

    private void Show(Document document)
    {
        // Show runs both from an open and from the list change, so whichever comes first makes the
        // tab and the other only selects it.
        var tab = Tabs.FirstOrDefault(t => t.Document == document);
        if (tab is null)
        {
            // The first view whose Of accepts the document's type is used. Without one, the tab
            // shows a placeholder.
            Control content = _views.Where(v => v.Of.IsInstanceOfType(document.Type)).FirstOrDefault()?.Make(document)
                              ?? new TextBlock { Text = $"No view shows a {document.Type.Name}", Margin = new(16) };
            tab = new(content, CloseTab, document);
            // The bridge dies with the tab.
            tab.Watch(_bridge(document.Loop), () => Refresh(tab));
            Tabs.Add(tab);
        }

        // Activation always follows opening a file, wherever it came from.
        Selected = tab;
    }

    /// <summary>Shows the tabs the open set of documents calls for: the tab of a document no
    /// longer open goes without asking, and every newly opened one is shown. Tool tabs are left
    /// alone.</summary>
    private void ShowDocuments(IReadOnlyList<Document> open)
    {
        // ToList copies the matches first, because Drop and Show change Tabs.
        foreach (var tab in Tabs.Where(t => t.Document is { } d && !open.Contains(d)).ToList())
            Drop(tab);
        foreach (var document in open.Where(d => Tabs.All(t => t.Document != d)).ToList())
            Show(document);
    }

    /// <summary>Shows the tabs the open set of devices calls for: a device no longer open loses
    /// its tab, and one opened that is not closed gets one and is selected. Tool tabs and document
    /// tabs are left alone.</summary>
    private void ShowDevices(IReadOnlyList<Device> open)
    {
        foreach (var tab in Tabs.Where(t => t.Device is { } d && !open.Contains(d)).ToList())
            Drop(tab);
        // Each new device tab is selected in turn, so the last one opened ends up active.
        foreach (var device in open.Where(d => !d.IsClosed && Tabs.All(t => t.Device != d)))
        {
            Control content = _deviceViews.Where(v => v.Of.IsInstanceOfType(device.Type)).FirstOrDefault()?.Make(device)
                              ?? new TextBlock { Text = $"No view shows a {device.Type.Name}", Margin = new(16) };
            Tabs.Add(Selected = new(content, CloseTab, device: device));
        }
    }

    /// <summary>Shows whatever <paramref name="tab" />’s document now holds, and the window’s title
    /// when the tab is the selected one.</summary>
    private void Refresh(ShellTab tab)
    {
        tab.Refresh();
        if (tab == Selected)
            ShowTitle();
    }

    /// <summary>Saves the document to the path, asking for one when there is none; a failure
    /// becomes the last error. Whether it was saved.</summary>
    private async Task<bool> Store(Document document, string? path)
    {
        path ??= await _dialogs.PickSaveAs(document);
        if (path is null)
            return false;
        try
        {
            // The previous error is cleared before the attempt, back to the launch's note.
            LastError = _notice;
            // Only the document's own path is a plain save. Any other path goes through SaveAs.
            if (path == document.FullName)
                document.Save();
            else
                document.SaveAs(path);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            LastError = $"{document.Title} was not saved: {x.Message}";
            return false;
        }

        // The tab’s name shows the save at once, and the window’s title when the tab is selected.
        if (Tabs.FirstOrDefault(t => t.Document == document) is { } shown)
            Refresh(shown);
        return true;
    }

    /// <summary>Asks to close the tab: about a changed document, whether the changes are wanted;
    /// in the demo edition, without asking. Whether it was closed.</summary>
    private async Task<bool> CloseTab(ShellTab tab)
    {
        // The demo edition cannot save, so a changed document is closed without asking and its
        // changes are lost.
        if (!IsDemo && tab.Document is { IsChanged: true } document)
        {
            // The document being asked about is brought to the front first.
            Selected = tab;
            switch (await _dialogs.AskSave(document))
            {
                case SaveChoice.Cancel:
                    return false;
                // A document with no path opens the save dialog. Cancelling that dialog, or a
                // failed save, keeps the tab open. Choosing not to save falls through to closing.
                case SaveChoice.Save when !await Store(document, document.FullName):
                    return false;
            }
        }

        // The tab leaves the strip and releases its bridge before its document or device closes,
        // so no refresh reaches a tab that is already gone.
        Drop(tab);
        tab.Document?.Close();
        tab.Device?.Close();
        return true;
    }

    private void Drop(ShellTab tab)
    {
        Tabs.Remove(tab);
        // Selection moves to the last remaining tab, or to null when none is left. That updates
        // the title and the command states.
        if (Selected == tab)
            Selected = Tabs.LastOrDefault();
        tab.Release();
    }

    /// <summary>
    /// Only the window's own bridge is released here. Each tab's bridge goes when the tab is
    /// dropped.
    /// </summary>
    public void Dispose() => _appBridge.Dispose();
}
