/*
 * Checks SingleInstance.Claim, which is keyed by folder and executable path. The first claim
 * succeeds. A later claim for the same path returns null and passes its arguments and working
 * directory to the holder's Launches channel. A different path holds its own claim, and after two
 * Dispose calls Launches is complete and the path can be claimed again.
 */
using Dravario.One.UI;
using Xunit;

namespace Dravario.Tests.Shell;

public class SingleInstanceTests
{
    [Fact]
    public async Task ALaterLaunchGoesToTheHolderAndTheClaimIsFreeAfterADoubleDispose()
    {
        using var temp = new TempFolder();
        var handover = TimeSpan.FromSeconds(5);
        var first = SingleInstance.Claim(temp.Path, "/opt/one", new(["a.flim"], "/home"), handover);
        Assert.NotNull(first);

        Assert.Null(SingleInstance.Claim(temp.Path, "/opt/one", new(["b.flim", "c.photons"], "/work"), handover));
        // The handover time also bounds the wait, so a lost launch fails the test instead of
        // hanging it.
        var later = await first.Launches.ReadAsync().AsTask().WaitAsync(handover);
        Assert.Equal(["b.flim", "c.photons"], later.Args);
        Assert.Equal("/work", later.WorkingDirectory);

        // Another executable has a claim of its own.
        using (var other = SingleInstance.Claim(temp.Path, "/opt/two", new([], "/home"), handover))
            Assert.NotNull(other);

        first.Dispose();
        // A second Dispose must not throw.
        first.Dispose();
        Assert.True(first.Launches.Completion.IsCompleted);
        using var again = SingleInstance.Claim(temp.Path, "/opt/one", new([], "/home"), handover);
        Assert.NotNull(again);
    }
}
