/*
 * Exercises a FLIM analysis document end to end on a kernel the test builds. Each test writes the
 * sample recording, opens it through the document list and waits for it to settle. It then acts
 * through the document's own services: FlimCommands or FlimHistory for edits, FlimFits or
 * IFlimExport for fits and exports. Content is read only after a WhenSettled wait that follows the
 * change.
 */
using Dravario.One.Flim;
using Dravario.One.Kernel;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.FlimDocs;

public class FlimDocumentTests
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Image width in pixels the tests expect: the 64 positions divided by the default pixel size,
    /// with integer division, so a pixel size of 8 would give 8.
    /// </summary>
    const int Side = Flim.Sample.Positions / FlimAnalysis.DefaultPixelSize;

    static RegionOutline Box(double from, double to) =>
        RegionOutline.Of(RegionShape.Rectangle, [new(from, from), new(to, to)]);

    [Fact]
    public async Task RecordingOpensAsAnAnalysisThatSavesAndReopensTheSame()
    {
        using var kernel = new FlimKernel();
        var photons = kernel.Recording();
        var (document, graph, commands) = await kernel.Open(photons);
        Assert.IsType<FlimType>(document.Type);
        // The title is expected to match the recording's name cells.photons, and FullName stays
        // null until the analysis is saved.
        Assert.Equal("cells", document.Title);
        Assert.Null(document.FullName);
        Assert.Equal(Path.GetFullPath(photons), document.Content.Value.Recording.Path);
        Assert.NotNull(document.Content.Value.DtRange);
        Assert.Equal(Side, graph.Counts.Image.Value.Width);

        // 50 ms frames over the 100 ms sample give the two frames asserted below.
        commands.SplitFrames(50);
        commands.AddRegion(Box(0, 32), "Quarter");
        await document.WhenSettled(None);
        // A second settle follows FitAll so that the region's tail result is in the content before
        // it is read.
        await document.Services.GetRequiredService<FlimFits>().FitAll();
        await document.WhenSettled(None);
        var saved = document.Content.Value;
        Assert.Equal(2, saved.Frames.Count);
        Assert.NotNull(saved.Frames[0].Regions[0].TailResult);

        var flim = kernel.Temp.File("cells.flim");
        document.SaveAs(flim);
        Assert.False(document.IsChanged);
        // Closing empties the document list, so the reopen below must load the analysis from the
        // .flim file rather than find the live one.
        document.Close();
        Assert.Empty(kernel.Documents);

        var (reopened, again, _) = await kernel.Open(flim);
        // The reopened content must equal the saved value as a whole, with frames, regions and fit
        // results included.
        Assert.Equal(saved, reopened.Content.Value);
        Assert.Equal(flim, reopened.FullName);
        Assert.False(reopened.IsChanged);
        Assert.Equal(Side, again.Counts.Image.Value.Width);
        Assert.Same(reopened, kernel.Documents.Open(flim));
    }

    [Fact]
    public void AFileThatIsNoAnalysisOpensNothing()
    {
        using var kernel = new FlimKernel();
        var flim = kernel.Temp.File("other.flim");
        File.WriteAllText(flim, """{"format":"one-settings/1"}""");
        // Valid JSON of another format is refused as InvalidDataException, while 64 zero bytes
        // opened as a recording may fail with any exception.
        Assert.Throws<InvalidDataException>(() => kernel.Documents.Open(flim));
        var photons = kernel.Temp.File("empty.photons");
        File.WriteAllBytes(photons, new byte[64]);
        Assert.ThrowsAny<Exception>(() => kernel.Documents.Open(photons));
        Assert.Empty(kernel.Documents);
    }

    [Fact]
    public async Task AnEditUndoesAndRedoes()
    {
        using var kernel = new FlimKernel();
        var (document, _, commands) = await kernel.Open(kernel.Recording());
        var history = document.Services.GetRequiredService<FlimHistory>();
        var before = document.Content.Value;

        commands.RenameFrame(0, "Cells");
        await document.WhenSettled(None);
        Assert.True(history.CanUndo);
        history.Undo();
        await document.WhenSettled(None);
        Assert.Equal(before, document.Content.Value);
        Assert.True(history.CanRedo);
        history.Redo();
        await document.WhenSettled(None);
        Assert.Equal("Cells", document.Content.Value.Frames[0].Name);
    }

    [Fact]
    public async Task FoundIrfFitsEveryFrame()
    {
        using var kernel = new FlimKernel();
        var (document, _, commands) = await kernel.Open(kernel.Recording());
        var fits = document.Services.GetRequiredService<FlimFits>();
        // 25 ms frames split the 100 ms sample into the four frames checked below, and the
        // Gaussian IRF model is set before FindIrf runs.
        commands.SplitFrames(25);
        commands.SetModelKind(ModelKind.GaussIrf);
        await document.WhenSettled(None);

        Assert.Null((await fits.FindIrf()).Said);
        await document.WhenSettled(None);
        Assert.NotNull(document.Content.Value.Model.Irf);
        Assert.Null((await fits.FitAll()).Said);
        await document.WhenSettled(None);
        var frames = document.Content.Value.Frames;
        Assert.Equal(4, frames.Count);
        Assert.All(frames, frame =>
        {
            var result = frame.GaussIrfResult!;
            // Each frame's result records the span it was fitted over, and its single component
            // must land in a wide band around the sample's 2 ns lifetime.
            Assert.Equal((frame.Start, frame.Stop), (result.Start, (long?)result.Stop));
            Assert.InRange(Assert.Single(result.Components).Lifetime, 0.5, 5);
        });
    }

    [Fact]
    public async Task ExportWritesItsFilesInTheFullOnly()
    {
        using var kernel = new FlimKernel();
        var (document, _, commands) = await kernel.Open(kernel.Recording());
        commands.SplitFrames(50);
        await document.WhenSettled(None);
        var folder = kernel.Temp.File("out");

        var paths = await document.Services.GetRequiredService<IFlimExport>().Export(folder);
        Assert.Equal(3, paths.Count);
        Assert.All(paths, p => Assert.True(new FileInfo(p).Length > 0));
        var job = await document.Services.GetRequiredService<FlimFits>().ExportAll(folder);
        Assert.Null(job.Said);
        // ExportAll goes over both 50 ms frames, ending 2 of 2 with no message.
        Assert.Equal((2, 2), (job.Done, job.Total));
        var counts = Path.Combine(folder, "cells 2 Frame 2 counts.png");
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(counts)[..4]);
        var table = File.ReadAllLines(Path.Combine(folder, "cells results.csv"));
        Assert.StartsWith("frame,region,name,model", table[0]);
        // The results table holds its header and one row per frame.
        Assert.Equal(3, table.Length);

        using var demo = new FlimKernel(demo: true);
        var (shown, _, _) = await demo.Open(demo.Recording());
        // A demo kernel registers no IFlimExport, and ExportAll is refused with a fixed message.
        Assert.Null(shown.Services.GetService<IFlimExport>());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => shown.Services.GetRequiredService<FlimFits>().ExportAll(folder));
        Assert.Equal("Export is not in the Demo", refused.Message);
    }
}
