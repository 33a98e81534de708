using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Dravario.One.Kernel;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Dravario.UI.Themes;

namespace Dravario.One.UI;

/// <summary>
/// Everything a build through this front end varies over: what it works with, where
/// it keeps its data, how its window reads, and what the application menu shows.
/// </summary>
public sealed class Flavor
{
    private readonly Assembly _exe;
    private readonly Uri _icon;

    /// <summary>
    /// With the default empty suffix, Id is plain Dravario.One.
    /// </summary>
    public Flavor(IReadOnlyList<IFeatureModule> modules, Assembly exe, Uri icon, string suffix = "")
    {
        Modules = modules;
        _exe = exe;
        _icon = icon;
        Suffix = suffix;
    }

    /// <summary>The features this build gathers, in the order they were added.</summary>
    public IReadOnlyList<IFeatureModule> Modules { get; }

    /// <summary>The build's suffix, appended to its name and its identifier.</summary>
    public string Suffix { get; }

    // Where the build keeps its data and profiles: the kernel's defaults unless a build sets its own.
    public string Folder { get; init; } = AppData.Folder;
    public string Profiles { get; init; } = AppData.Profiles;

    /// <summary>The documents the build owns, as file extension and icon resource index; registered on Windows at every launch.</summary>
    public IReadOnlyList<(string Extension, int Icon)> Documents { get; init; } = DocumentIcons;

    /// <summary>The documents the tool answers to, one icon per extension.</summary>
    public static IReadOnlyList<(string Extension, int Icon)> DocumentIcons { get; } =
    [
        ("photons", 32513),
        ("flim", 32514),
    ];

    /// <summary>The build's title: the product title for <see cref="Suffix"/>.</summary>
    public string Name => Product.Title(Suffix);

    /// <summary>The identifier the build registers under: <c>Dravario.One</c>, with <see cref="Suffix"/> appended after a dot.</summary>
    public string Id => Suffix.Length > 0 ? $"Dravario.One.{Suffix}" : "Dravario.One";

    /// <summary>The remote access the build passes to the kernel; unset by default.</summary>
    public RemoteAccess? RemoteAccess { get; init; }

    /// <summary>A flag the build passes to the kernel; off by default.</summary>
    public bool Everything { get; init; }

    /// <summary>Demonstration mode, passed to the kernel; off by default.</summary>
    public bool Demo { get; init; }

    /// <summary>
    /// Null until Build runs.
    /// </summary>
    public ServiceProvider? Services { get; private set; }

    /// <summary>
    /// Gathers the features: the core, then each feature in the order given, then starts
    /// each of them. Call once, before running.
    /// </summary>
    public ServiceProvider Build()
    {
        var services = new ServiceCollection();
        // The kernel registers first, so a feature that registers the same service afterwards is
        // the one a single resolve returns.
        KernelServices.AddKernel(services, Folder, Profiles, RemoteAccess, Everything, null, Demo);
        foreach (var feature in Modules)
        {
            feature.ConfigureServices(services);
        }
        // Features start only after every feature has registered, so a feature's Start can resolve
        // services that any other feature added.
        Services = services.BuildServiceProvider();
        foreach (var feature in Modules)
        {
            feature.Start(Services);
        }
        return Services;
    }

    /// <summary>The window: the shell on the build's tools, its title given the suffix.</summary>
    /// <remarks>
    /// On macOS the window carries no About row: the application menu already has About.
    /// </remarks>
    public ShellWindow Window(IReadOnlyList<string> files)
    {
        // Needs Build to have run. On macOS no About callback is passed, so the window shows no
        // About row.
        var window = ShellWindow.Create(Suffix, Services!, OperatingSystem.IsMacOS() ? null : About, Icon(96));

        var shell = (ShellViewModel)window.DataContext!;

        // The launch's own documents open before later activations are subscribed.
        shell.OpenFiles(files);

        // Documents opened while the application runs can arrive as file activations.
        if (Application.Current?.TryGetFeature<IActivatableLifetime>() is { } activate)
        {
            activate.Activated += (_, e) =>
            {
                if (e is FileActivatedEventArgs { Files: var formats })
                {
                    // Items without a local path give null and are dropped, so only local files
                    // reach the shell.
                    shell.OpenFiles([.. formats.Select(f => f.TryGetLocalPath()).OfType<string>()]);
                }
            };
        }

        return window;
    }

    /// <summary>Shows the About dialog over the main window.</summary>
    public void About()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            // The dialog task is discarded, so About returns at once. Does nothing when there is
            // no main window yet.
            _ = new AboutWindow(Suffix, Version, Metadata("BuildHash"), Metadata("BuildDate"), Icon(), Services!.GetRequiredService<Entitlements>().Summary).ShowDialog(owner);
        }
    }

    /// <summary>Opens the settings tool in the main window's shell.</summary>
    public void OpenSettings()
    {
        // Does nothing unless the main window exists and its data context is a shell.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow.DataContext: ShellViewModel shell })
        {
            shell.OpenToolCommand.Execute(shell.Settings);
        }
    }

    /// <summary>The build's icon, for the window and About.</summary>
    private Bitmap Icon(int? width = null)
    {
        using var stream = AssetLoader.Open(_icon);

        // With a width, the image is decoded scaled to it; without one, at full size.
        return width is { } decodeWidth ? Bitmap.DecodeToWidth(stream, decodeWidth, BitmapInterpolationMode.HighQuality) : new(stream);
    }

    /// <summary>The version About shows, from the executable's build stamp.</summary>
    private string Version => BuildStamp.Version(_exe);

    /// <summary>An entry of the executable's build stamp, such as <c>BuildHash</c> or <c>BuildDate</c>.</summary>
    private string? Metadata(string key) => BuildStamp.Metadata(_exe, key);

    /// <summary>Runs the build as the single instance: a later launch hands its arguments over to the running one.</summary>
    /// <remarks>
    /// <paramref name="args"/> are the arguments the operating system passed to the process:
    /// Windows and Linux deliver a launch with documents as arguments, macOS opens with none
    /// and reports the documents through the file activations set up in <see cref="Window"/>.
    /// </remarks>
    public int Run(string[] args, Func<ShellWindow> window, Action<ShellWindow, LaunchInfo>? later = null)
    {
        // When another instance already holds the claim, this launch's arguments and working
        // directory go to it and this process exits with 0.
        using var instance = SingleInstance.Claim(Path.GetTempPath(), Environment.ProcessPath, new(args, Environment.CurrentDirectory), Handover);

        if (instance is null)
        {
            return 0;
        }

        // Built only after the claim is won, so a launch that hands over never starts the
        // features; it must precede the window, which reads Services.
        Build();

        try
        {
            // The documents this build owns are associated with this executable on every launch.
            if (OperatingSystem.IsWindows())
            {
                foreach (var (extension, icon) in Documents)
                {
                    FileAssociation.Register(Id, extension, Environment.ProcessPath!, icon);
                }
            }

            return App(() =>
                {
                    var shown = window();
                    // Not awaited. It serves later launches in the background for as long as the
                    // channel delivers them, starting once the main window exists.
                    _ = Answer(shown, instance.Launches, later ?? OpenFiles);
                    return shown;
                })
                .UsePlatformDetect()
                .LogToTrace()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // The single-instance claim is released before the services are disposed.
            instance.Dispose();
            Services?.Dispose();
        }
    }

    /// <summary>Serves the later launches the running instance is handed, until the channel closes.</summary>
    /// <remarks>
    /// Each launch is passed to <paramref name="later"/>; the window is then restored if it was
    /// minimized and activated.
    /// </remarks>
    public static async Task Answer(ShellWindow window, ChannelReader<LaunchInfo> launches, Action<ShellWindow, LaunchInfo> later)
    {
        // Launches are handled one at a time, in arrival order. The loop ends when the channel
        // completes.
        await foreach (var launch in launches.ReadAllAsync())
        {
            later(window, launch);

            // Activate alone does not restore a minimized window, so it is restored first.
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }
    }

    /// <summary>A launch's documents on the shell, resolved to paths: the default answer of <see cref="Answer"/>.</summary>
    public static void OpenFiles(ShellWindow window, LaunchInfo launch)
    {
        // A launch with no arguments only brings the window forward.
        if (launch.Args.Count > 0)
        {
            ((ShellViewModel)window.DataContext!).OpenFiles([.. launch.Args.Select(launch.FullPath)]);
        }
    }

    /// <summary>The handover timeout given to the single-instance claim.</summary>
    static readonly TimeSpan Handover = TimeSpan.FromSeconds(5);

    /// <summary>The Avalonia application: the build's theme, its main window, and, on macOS, the application menu.</summary>
    sealed class FlavorApp : Avalonia.Application
    {
        private readonly Func<ShellWindow> _window;

        public FlavorApp(Flavor flavor, Func<ShellWindow> window)
        {
            _window = window;
            // The same name for every suffix.
            Name = Product.Name;

            if (OperatingSystem.IsMacOS())
            {
                NativeMenu.SetMenu(this, MacApplicationMenu.Build(Name, flavor.About, flavor.OpenSettings));
            }
        }

        public override void Initialize() => Styles.Add(new DravarioTheme());

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                // The window factory runs here, once the framework is ready, and this is also
                // where serving later launches begins.
                lifetime.MainWindow = _window();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }

    /// <summary>The Avalonia builder for the build: its application, the Inter font, and the macOS options.</summary>
    public Avalonia.AppBuilder App(Func<ShellWindow> window) =>
        AppBuilder.Configure(() => new FlavorApp(this, window))
            .WithInterFont()
            .With(new MacOSPlatformOptions
            {
                // This application supplies its own application menu.
                DisableDefaultApplicationMenuItems = true,
            });
}
