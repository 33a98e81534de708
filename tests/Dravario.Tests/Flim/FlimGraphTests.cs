/*
 * Drives the FLIM analysis graph through a FlimRig: each test issues commands, awaits Settled,
 * then checks graph values against counts taken straight from the rig's Sample photons. Covered
 * are the counts image, decay, quick lifetimes and timeline of an opened recording, frame
 * splitting and dragging, regions, orientation, display value checks, a measured response, tail
 * and per-pixel fits, enhancements and the licence refusal.
 */
using Dravario.One.Flim;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dravario.Tests.Flim;

public class FlimGraphTests
{
    /// <summary>
    /// Pixels per image side at the default pixel size; the tests bin photons by integer division
    /// by that size.
    /// </summary>
    const int Side = Sample.Positions / FlimAnalysis.DefaultPixelSize;

    [Fact]
    public async Task OpenedRecordingTicksToCountsDecayAndQuickLifetimes()
    {
        using var rig = new FlimRig();
        await rig.Settled();
        var graph = rig.Graph;
        var sample = rig.Sample;

        var image = graph.Counts.Image.Value;
        Assert.NotNull(image);
        var counts = new int[Side * Side];
        for (int i = 0; i < sample.X.Length; i++)
            counts[sample.Y[i] / FlimAnalysis.DefaultPixelSize * Side + sample.X[i] / FlimAnalysis.DefaultPixelSize]++;
        Assert.Equal((Side, Side), (image.Width, image.Height));
        Assert.Equal(counts, image.Photons);
        Assert.Equal(sample.X.Length, image.Total);

        var decay = graph.Decay.Decay.Value;
        Assert.NotNull(decay);
        var histogram = new int[Sample.Channels];
        // The expected decay is a plain histogram of each photon's arrival channel.
        foreach (var dt in sample.Dt) histogram[dt]++;
        Assert.Equal(histogram, decay.Photons);
        Assert.Equal(Sample.ChannelPs, decay.ChannelPicoseconds);

        // The quick median lifetime of every pixel's ~3000 photons, from the peak on.
        var lifetime = graph.Lifetime.Lifetime.Value;
        Assert.NotNull(lifetime);
        // Every pixel must lie within 15 percent of the sample's lifetime, and the mean within -5
        // to +6 percent.
        Assert.All(lifetime.Lifetime, tau => Assert.InRange(tau, 0.85 * Sample.Lifetime, 1.15 * Sample.Lifetime));
        Assert.InRange(lifetime.Lifetime.Average(), 0.95 * Sample.Lifetime, 1.06 * Sample.Lifetime);

        // The timeline's 1 ms bins hold each millisecond's photons.
        var timeline = graph.Timeline.Timeline.Value;
        Assert.NotNull(timeline);
        Assert.Equal(0.001, timeline.BinSeconds);
        // Expected bin m counts the sample's photons from millisecond m up to m + 1.
        Assert.Equal(Enumerable.Range(0, Sample.Milliseconds).Select(m => (long)sample.Span(m, m + 1).Count()), timeline.Counts);
    }

    [Fact]
    public async Task SplitFramesAndAnAddedRegionChangeTheRows()
    {
        using var rig = new FlimRig();
        await rig.Settled();
        var graph = rig.Graph;

        rig.Commands.SplitFrames(25);
        await rig.Settled();
        Assert.Equal(4, rig.Analysis.Frames.Count);
        // Splitting by 25 ms over the sample's 100 ms gives four back-to-back frames.
        Assert.Equal([(0L, 25L), (25L, 50L), (50L, 75L), (75L, 100L)], graph.Frame.Rows.Value.Select(r => (r.Start, r.Stop)));
        Assert.Equal(Enumerable.Range(0, 4).Select(k => (long)rig.Sample.Span(25 * k, 25 * k + 25).Count()),
            graph.Frame.Rows.Value.Select(r => r.Photons));
        // Region -1 marks a frame's whole-image row; no regions exist yet.
        Assert.Equal([-1, -1, -1, -1], graph.Results.Rows.Value.Select(r => r.Region));

        // The second frame becomes the one read, and a rectangle over the top-left quarter its region.
        rig.Commands.SelectFrame(1);
        // Detector coordinates: the expected count below keeps photons with X and Y under 32.
        rig.Commands.AddRegion(RegionOutline.Of(RegionShape.Rectangle, [new(0, 0), new(32, 32)]));
        await rig.Settled();
        var span = graph.Frame.Span.Value;
        Assert.Equal((1, 25L, 50L), (span.Index, span.Start, span.Stop));
        var inFrame = rig.Sample.Span(25, 50).ToArray();
        Assert.Equal(inFrame.Length, graph.Photons.Photons.Value.Count);
        // Rows run by frame, then region; only the active frame 1 gets a row for the new region 0.
        Assert.Equal([(0, -1), (1, -1), (1, 0), (2, -1), (3, -1)],
            graph.Results.Rows.Value.Select(r => (r.Frame, r.Region)));
        Assert.Equal("Region 1", graph.Results.Rows.Value[2].Name);
        var inRegion = inFrame.Count(i => rig.Sample.X[i] < 32 && rig.Sample.Y[i] < 32);
        // The region's decay holds exactly the selected frame's photons inside the rectangle.
        Assert.Equal(inRegion, graph.RegionDecays.Decays.Value.Decays[0].Photons.Sum());
        // The picked region is the root the fits and curves read.
        Assert.Same(graph.RegionDecays.Decays.Value.Decays[0], graph.Root.Decay.Value);
    }

    [Fact]
    public async Task DraggedFrameIsReadUntilDroppedIntoTheAnalysis()
    {
        using var rig = new FlimRig();
        await rig.Settled();
        rig.Commands.SplitFrames(50);
        await rig.Settled();

        // Dragging frame 0 to 10..20 ms changes the span that is read: From becomes the sample's
        // Ms entry at 10 and Count the photons in 10..20.
        rig.Commands.DragFrame(0, 10, 20);
        await rig.Settled();
        var span = rig.Graph.Frame.Span.Value;
        Assert.Equal((0, 10L, 20L, (long)rig.Sample.Ms[10], (long)rig.Sample.Span(10, 20).Count()),
            (span.Index, span.Start, span.Stop, span.From, span.Count));
        // The frame itself keeps its place until the drop.
        Assert.Equal((0L, 50L), (rig.Graph.Frame.Rows.Value[0].Start, rig.Graph.Frame.Rows.Value[0].Stop));

        rig.Commands.DropFrame(0, 10, 20);
        await rig.Settled();
        // The drop ends the drag and writes 10..20 into the analysis' own frame.
        Assert.Null(rig.Graph.DraggedFrame.Value);
        Assert.Equal((10L, (long?)20L), (rig.Analysis.Frames[0].Start, rig.Analysis.Frames[0].Stop));
        Assert.Equal((10L, 20L), (rig.Graph.Frame.Span.Value.Start, rig.Graph.Frame.Span.Value.Stop));
    }

    [Fact]
    public async Task QuarterTurnsTurnTheImageClockwiseAndBack()
    {
        using var rig = new FlimRig();
        await rig.Settled();
        var counts = rig.Graph.Counts.Image.Value.Photons;

        // One quarter turn clockwise; the -1 below turns back to the default orientation.
        rig.Commands.RotateOrientation(1);
        await rig.Settled();
        // On a side of 4, source pixel x = 1, y = 0 lands at index 1 * 4 + 3 = 7, that is row 1,
        // column 3.
        var turned = rig.Graph.Orient.Turned.Value.Photons;
        // Clockwise: the source's row y becomes the column Side - 1 - y.
        for (int y = 0; y < Side; y++)
        for (int x = 0; x < Side; x++)
            Assert.Equal(counts[y * Side + x], turned[x * Side + Side - 1 - y]);

        rig.Commands.RotateOrientation(-1);
        await rig.Settled();
        Assert.Equal(Orientation.Default, rig.Analysis.Display.Orientation);
        Assert.Equal(counts, rig.Graph.Orient.Turned.Value.Photons);
    }

    [Fact]
    public async Task DisplayValuesAreCheckedAndWindowAndContrastExcludeEachOther()
    {
        using var rig = new FlimRig();
        await rig.Settled();

        // Refused values: zero gamma, a photon window whose low end exceeds its high end, a
        // negative lifetime start, a contrast of 1.5 and an amplitude count of 1 << 6, that is 64.
        Assert.Throws<ArgumentException>(() => rig.Commands.SetGamma(0));
        Assert.Throws<ArgumentException>(() => rig.Commands.SetPhotonWindow(new PhotonWindow(5, 2)));
        Assert.Throws<ArgumentException>(() => rig.Commands.SetLifetimeWindow(new TimeWindow(-1, 2)));
        Assert.Throws<ArgumentException>(() => rig.Commands.SetContrast(1.5));
        Assert.Throws<ArgumentException>(() => rig.Commands.SetAmplitudes(1 << 6));

        rig.Commands.SetPhotonWindow(new PhotonWindow(2, 40));
        await rig.Settled();
        Assert.Equal(new PhotonWindow(2, 40), rig.Graph.Picture.Picture.Value.Window);
        // Setting a contrast clears the photon window set above, as the null Display.Photons
        // shows.
        rig.Commands.SetContrast(0.5);
        await rig.Settled();
        Assert.Null(rig.Analysis.Display.Photons);
        Assert.Equal(0.5, rig.Analysis.Display.Contrast);
    }

    [Fact]
    public async Task ANamedResponseIsPooledWholeForTheMeasuredModel()
    {
        using var rig = new FlimRig();
        await rig.Settled();
        rig.Commands.SplitFrames(50);
        // The measured-response model takes its response from a named recording, here the one
        // already open.
        rig.Commands.SetModelKind(ModelKind.MeasuredIrf);
        rig.Commands.SetResponse(rig.Graph.Recording.Recording.Value.Path);
        await rig.Settled();

        // The whole recording, not the active frame's half of it.
        var response = rig.Graph.Response.Response.Value;
        Assert.NotNull(response);
        Assert.Equal(rig.Sample.X.Length, response.Photons);
        var histogram = new int[Sample.Channels];
        foreach (var dt in rig.Sample.Dt) histogram[dt]++;
        Assert.Equal(histogram, response.Decay.Photons);
        Assert.Equal(Sample.ChannelPs, response.Decay.ChannelPicoseconds);
        // The graph's decay differs because, after the split into 50 ms frames, it holds only the
        // active frame.
        Assert.NotEqual(histogram, rig.Graph.Decay.Decay.Value.Photons);
    }

    [Fact]
    public async Task TailFitRecoversTheLifetimeAndThePhasorLiesOnTheCircleThere()
    {
        using var rig = new FlimRig();
        await rig.Settled();

        var job = await rig.Fits.FitActive();
        // Said stays null when the fit job ran without a message.
        Assert.Null(job.Said);
        await rig.Settled();
        var row = rig.Graph.RootRow.Row.Value;
        // Once settled, the root row is current and holds one component within 3 percent of the
        // lifetime.
        Assert.False(row.Stale);
        var component = Assert.Single(row.Result.Components);
        Assert.InRange(component.Lifetime, 0.97 * Sample.Lifetime, 1.03 * Sample.Lifetime);

        // On the universal circle the phase and the modulation lifetimes are one and the same.
        var phasor = rig.Graph.RootPhasor.Phasor.Value;
        Assert.NotNull(phasor);
        Assert.InRange(phasor.TauPhi, 0.95 * Sample.Lifetime, 1.05 * Sample.Lifetime);
        Assert.InRange(phasor.TauM, 0.95 * Sample.Lifetime, 1.05 * Sample.Lifetime);
        Assert.Empty(rig.Failures);
    }

    [Fact]
    public void ATailFitOfADecayRisingIntoItsLastChannelEndsInAVerdict()
    {
        // The peak is the last channel, so the tail window is empty.
        var decay = new PooledDecay([.. Enumerable.Range(0, 64).Select(c => 10 * c)], 100);

        // Counts rise by 10 per channel from 0 to 630, so the peak is channel 63.
        var result = new TailFitter().Fit(decay, new FlimModel(), 0, 1, null);

        Assert.Empty(result.Components);
        Assert.NotEmpty(result.Verdict);
    }

    [Fact]
    public async Task FittedModeMapsEveryPixelAndTheEnhancementsArrive()
    {
        using var rig = new FlimRig();
        await rig.Settled();
        // A fit of the active decay runs first and must finish without a message.
        Assert.Null((await rig.Fits.FitActive()).Said);

        rig.Commands.SetMode(FlimMode.Fitted);
        rig.Commands.SetEnhanceBrightness(true);
        rig.Commands.SetEnhanceLifetime(true);
        await rig.Settled();
        // The enhancements run off the loop; each lands in the held memo and is looked up again.
        for (int k = 0; k < 3; k++)
        {
            await rig.Document.Services.GetRequiredService<FlimEnhance>().Latest;
            await rig.Settled();
        }

        var map = rig.Graph.Map.Map.Value;
        Assert.NotNull(map);
        // Every one of the Side * Side pixels was fitted, and each shares the first lifetime
        // within 1e-3.
        Assert.Equal(Side * Side, map.Fitted);
        Assert.All(map.Lifetime, tau => Assert.Equal(map.Lifetimes[0], tau, 1e-3));
        var enhanced = rig.Graph.Enhance.Enhanced.Value;
        Assert.NotNull(enhanced);
        Assert.Equal((Side, Side), (enhanced.Width, enhanced.Height));
        Assert.NotNull(rig.Graph.EnhanceMap.Enhanced.Value);
        Assert.Empty(rig.Failures);

        rig.Commands.SetEnhanceBrightness(false);
        await rig.Settled();
        // Turning brightness enhancement off clears its image.
        Assert.Null(rig.Graph.Enhance.Enhanced.Value);
    }

    [Fact]
    public async Task FitsAreRefusedWithoutTheLicence()
    {
        using var rig = new FlimRig(licensed: false);
        await rig.Settled();

        // FitActive throws before it returns a task, so the refusal is caught synchronously and
        // the task is discarded.
        var refused = Assert.Throws<InvalidOperationException>(() => { _ = rig.Fits.FitActive(); });
        Assert.StartsWith("FLIM analysis", refused.Message);
        Assert.Null(rig.Graph.RootRow.Row.Value.Result);
    }
}
