using System.Collections.Generic;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.Forky;
using Dravario.License;
using Dravario.One.Kernel;

namespace Dravario.One.UI;

/// <summary>The choices it remembers: look, memory held for open files, network access and the license.
/// Other places can change the same choices; the watches below keep the page in step.</summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable {
    private readonly Settings _settings;
    private readonly Entitlements _entitlements;
    private readonly UiBridge _bridge;

    /// <summary>
    /// Indexes into these lists are cast straight to the enums, so each enum's members must run 0,
    /// 1, 2 and so on in order.
    /// </summary>
    public IReadOnlyList<string> Themes { get; } = Enum.GetNames<Theme>();
    public IReadOnlyList<string> RemoteAccesses { get; } = Enum.GetNames<RemoteAccess>();

    [ObservableProperty]
    private int _theme;

    [ObservableProperty]
    private int _remoteAccess;

    public SettingsViewModel(Settings settings, Entitlements entitlements, UiBridge bridge) {
        _settings = settings;
        _entitlements = entitlements;
        _bridge = bridge;
        // Fields, not properties: the generated change handlers stay silent, so building the page
        // writes nothing back to the settings.
        _theme = (int)settings.Theme;
        _remoteAccess = (int)settings.RemoteAccess;
        _heldGigabytes = Shown(settings.HeldBytes);
        _licenseProblem = entitlements.LoadError;
        ShowLicense();

        bridge.Watch(settings.ThemeVar, _ => Theme = (int)settings.Theme);
        bridge.Watch(settings.RemoteAccessVar, _ => RemoteAccess = (int)settings.RemoteAccess);
        // The echo guard matters because Shown rounds: 1,500,000,000 bytes shows as 1.4, and
        // writing that back would change the stored amount.
        bridge.Watch(settings.HeldBytesVar, _ => { _showingHeld = true; HeldGigabytes = Shown(settings.HeldBytes); _showingHeld = false; });
        bridge.Watch(entitlements.Var, _ => ShowLicense());
    }

    /// <summary>Bytes shown as gigabytes of 2^30 bytes, to one decimal.</summary>
    private static decimal Shown(long bytes) => Math.Round(bytes / (decimal)Settings.Gigabyte, 1);

    /// <summary>
    /// Shown keeps one decimal and the format drops it, so 17,179,869,184 bytes reads as 16 GB.
    /// </summary>
    public string HeldNote => $"A FLIM file's frames keep their counts, maps and phasors while it is open, so a frame switched back to draws at once; 0 keeps none. This machine has {Shown(Settings.MachineBytes):0} GB, and the default is a quarter.";

    [ObservableProperty]
    private decimal? _heldGigabytes;

    /// <summary>Writing the box back catches its own echo, which would write the same value again.</summary>
    private bool _showingHeld;

    partial void OnHeldGigabytesChanged(decimal? value) {
        // An emptied box gives null and writes nothing; the stored amount stays until a number or
        // the default is chosen.
        if (!_showingHeld && value is { } gigabytes)
            _settings.SetHeldGigabytes((double)gigabytes);
    }

    [RelayCommand]
    private void DefaultHeld() => _settings.SetHeldGigabytes(null);

    partial void OnThemeChanged(int value) => _settings.SetTheme((Theme)value);

    /// <summary>A pinned build fixes remote access, whatever is chosen; setting what nothing applies would
    /// only mislead.</summary>
    public bool RemoteAccessPinned => _settings.RemoteAccessPinned;

    partial void OnRemoteAccessChanged(int value) {
        // In a pinned build the choice stays on the page but never reaches the settings.
        if (!_settings.RemoteAccessPinned) _settings.SetRemoteAccess((RemoteAccess)value);
    }

    /// <summary>The honest part of the page; the pinned build says so instead of offering the box.</summary>
    public string RemoteAccessNote => !_settings.RemoteAccessPinned
        ? "Network lets anyone who reaches this machine open files, run jobs and write exports as you, with no password. A change takes effect at the next start."
        : _settings.RemoteAccess == Kernel.RemoteAccess.Off
            ? "Off in this build: only programs on this machine reach it."
            : "Always on in this build: anyone who reaches this machine opens files, runs jobs and writes exports as you, with no password.";

    // The demo keeps nothing, and says so rather than offering a box that would do nothing.
    public bool KeepsLicense => !_entitlements.IsDemo;
    public string LicenseKey => _entitlements.Key;

    [ObservableProperty]
    private string _licenseText = "";

    /// <summary>What stands over it, restated whenever the entitlements change.</summary>
    [ObservableProperty]
    private string _licenseSummary = "";

    [ObservableProperty]
    private string? _licenseProblem;

    /// <summary>Whether there is a license to remove; the demo has none.</summary>
    [ObservableProperty]
    private bool _hasLicense;

    private void ShowLicense() {
        LicenseSummary = _entitlements.Summary;
        HasLicense = _entitlements.Current.Claims is not null;
    }

    [RelayCommand]
    private void Activate() {
        // The pasted text is cleared only after Paste succeeds, so a rejected license stays in the
        // box to correct. Other exception types propagate.
        try {
            _entitlements.Paste(LicenseText);
            LicenseText = "";
            LicenseProblem = null;
        } catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException) {
            LicenseProblem = ex.Message;
        }
    }

    [RelayCommand]
    private void RemoveLicense() {
        try {
            _entitlements.Remove();
            LicenseProblem = null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            LicenseProblem = ex.Message;
        }
    }

    /// <summary>
    /// Disposing the bridge ends the four watches set up in the constructor.
    /// </summary>
    public void Dispose() => _bridge.Dispose();
}
