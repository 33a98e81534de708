using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.Forky;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

/// <summary>One open thing: a document's tool over it, a device's page of settings, or a tool's sheet of its
/// own. Built and destroyed by the shell.</summary>
public sealed partial class ShellTab : ObservableObject {
    private UiBridge? _bridge;

    internal ShellTab(Control view, Func<ShellTab, Task<bool>> close, Document? document = null, Device? device = null, Tool? tool = null) {
        View = view;
        Document = document;
        Device = device;
        Tool = tool;
        CloseCommand = new AsyncRelayCommand(() => close(this));
        Refresh();
    }

    public Control View { get; }
    public Document? Document { get; }
    public Device? Device { get; }
    public Tool? Tool { get; }
    public IAsyncRelayCommand CloseCommand { get; }

    [ObservableProperty]
    private string _header = "";

    /// <summary>Headers read bare, so the list prints with no ValueConverter in the window.</summary>
    public override string ToString() => Header;

    /// <summary>
    /// Document wins, then device, then tool; one of the three must be given, since Tool! is read
    /// last. A changed "Scan" reads "Scan *".
    /// </summary>
    internal void Refresh() => Header = (Document is { } d ? d.IsChanged ? d.Title + " *" : d.Title : Device?.Title ?? Tool!.Name);

    /// <summary>Every tick of the engine refreshes the header, so the asterisk follows every edit. The
    /// callback goes away with the bridge, so a tick arriving late finds nothing here.</summary>
    internal void Watch(UiBridge bridge, Action refresh) {
        // Only the latest bridge is kept, and Release disposes only that one.
        _bridge = bridge;
        bridge.WatchTicks(_ => refresh());
    }

    internal void Release() {
        // The bridge goes first, so no tick refreshes a tab whose view model is already disposed.
        _bridge?.Dispose();
        (View.DataContext as IDisposable)?.Dispose();
    }
}
