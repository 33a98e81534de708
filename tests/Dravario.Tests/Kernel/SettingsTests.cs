/*
 * Tests that Settings survive a restart through their JSON file, that a remote-access value given
 * to the constructor pins it, and how unreadable settings and recent-files files are recovered.
 * Setters persist at once but reach the watched vars only through the kernel loop, so the vars are
 * polled.
 */
using System.Text.Json;
using Dravario.One.Kernel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.Kernel;

public class SettingsTests
{
    [Fact]
    public void ChangesReachTheVarsAndSurviveARestart()
    {
        using var temp = new TempFolder();
        using var kernel = new AppKernel();
        var file = temp.File("settings.json");
        using (var settings = new Settings(kernel, file))
        {
            settings.SetTheme(Theme.Dark);
            // 1.5 gigabytes is 1.5 × 1024³ = 1610612736 bytes in HeldBytesVar.
            settings.SetHeldGigabytes(1.5);
            // Workspaces are kept per key as raw JSON.
            settings.SetWorkspaces("flim", JsonDocument.Parse("""{"tabs":2}""").RootElement);
            // Only a running kernel loop carries a change to the vars a view watches.
            Assert.True(Eventually.True(() => settings.ThemeVar.Value == Theme.Dark && settings.HeldBytesVar.Value == 1610612736));
        }

        using var again = new Settings(kernel, file);
        Assert.Null(again.LoadError);
        Assert.Equal(Theme.Dark, again.Theme);
        Assert.Equal(1.5, again.HeldGigabytes);
        Assert.Equal(2, again.GetWorkspaces("flim")!.Value.GetProperty("tabs").GetInt32());
        // A key that was never set reads as null.
        Assert.Null(again.GetWorkspaces("other"));
    }

    [Fact]
    public void APinnedRemoteAccessRefusesAChange()
    {
        using var temp = new TempFolder();
        using var kernel = new AppKernel();
        // Passing RemoteAccess here pins it: SetRemoteAccess throws and the value stays Network.
        using var settings = new Settings(kernel, temp.File("settings.json"), RemoteAccess.Network);
        Assert.True(settings.RemoteAccessPinned);
        Assert.Throws<InvalidOperationException>(() => settings.SetRemoteAccess(RemoteAccess.Off));
        Assert.Equal(RemoteAccess.Network, settings.RemoteAccess);
    }

    [Fact]
    public void AnUnreadableFileIsSetAsideWithANotice()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("settings.json"), "{ not json");
        // This recent.json is valid JSON but carries the settings tag, so RecentFiles refuses it
        // too.
        File.WriteAllText(temp.File("recent.json"), """{"format":"one-settings/1"}""");
        using var services = new ServiceCollection().AddKernel(temp.Path, temp.File("profiles")).BuildServiceProvider();

        var settings = services.GetRequiredService<Settings>();
        var recent = services.GetRequiredService<RecentFiles>();

        Assert.Equal(Theme.System, settings.Theme);
        // The unreadable file is renamed with ".unreadable" and defaults are used, so nothing is
        // lost by the next save.
        Assert.True(File.Exists(temp.File("settings.json.unreadable")));
        Assert.False(File.Exists(temp.File("settings.json")));
        Assert.Empty(recent.Files);
        Assert.True(File.Exists(temp.File("recent.json.unreadable")));
        // Notices holds both load errors in the order the services were resolved.
        Assert.Equal([settings.LoadError, recent.LoadError], services.GetRequiredService<Notices>().Said);
        Assert.Contains("kept as settings.json.unreadable", settings.LoadError);

        // The next change writes a good file in its place.
        settings.SetTheme(Theme.Light);
        // The first change writes a fresh file that carries the format tag.
        Assert.Contains("\"format\": \"one-settings/1\"", File.ReadAllText(temp.File("settings.json")));
    }
}
