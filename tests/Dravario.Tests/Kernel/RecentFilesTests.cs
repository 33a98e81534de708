/*
 * Checks RecentFiles ordering and persistence. Twelve adds and a repeat of 5 leave ten entries,
 * newest first: the repeat moves to the front instead of appearing twice, and 0 and 1 fall off the
 * end. A second instance on the same file reads the same list back.
 */
using Dravario.One.Kernel;
using Xunit;

namespace Dravario.Tests.Kernel;

public class RecentFilesTests
{
    [Fact]
    public void NewestFirstNoRepeatsAtMostTenAndKept()
    {
        using var temp = new TempFolder();
        using var kernel = new AppKernel();
        var file = temp.File("recent.json");
        var recent = new RecentFiles(kernel, file);
        for (var i = 0; i < 12; i++)
            recent.Add($"/data/{i}.flim");
        recent.Add("/data/5.flim");

        string[] expected = ["/data/5.flim", "/data/11.flim", "/data/10.flim", "/data/9.flim", "/data/8.flim",
            "/data/7.flim", "/data/6.flim", "/data/4.flim", "/data/3.flim", "/data/2.flim"];
        Assert.Equal(expected, recent.Files);
        // ListVar follows through the kernel loop, hence the polling.
        Assert.True(Eventually.True(() => recent.ListVar.Value.SequenceEqual(expected)));
        Assert.Equal(expected, new RecentFiles(kernel, file).Files);
    }
}
