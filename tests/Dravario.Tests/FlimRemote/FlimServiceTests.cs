/*
 * Drives the FLIM remote the way a client would. FlimServer composes the kernel with the FLIM,
 * remote and FLIM remote modules, maps every RemoteService onto one Dispatcher, and opens a
 * recording through Open, keeping its document id. Requests are protobuf messages dispatched as
 * bytes by method number, and replies are parsed back with the parser given. A refused request
 * surfaces as a RefusalException whose Kind or Message the tests check.
 */
using System.Runtime.InteropServices;
using Dravario.One.Flim;
using Dravario.One.Flim.Remote;
using Dravario.One.Kernel;
using Dravario.One.Remote;
using Dravario.Proto.OneV1;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DetectorPoint = Dravario.Proto.OneV1.DetectorPoint;
using RegionOutline = Dravario.Proto.OneV1.RegionOutline;

namespace Dravario.Tests.FlimRemote;

/// The program's composition with the remote: kernel, FLIM, the remote and the FLIM remote, their services mapped
/// onto a dispatcher as the host maps them, one recording of the test's own opened through it.
sealed class FlimServer : IDisposable
{
    readonly TempFolder _temp = new();
    readonly ServiceProvider _kernel;
    readonly Dispatcher _dispatcher = new();

    public readonly string Id;

    public FlimServer(bool everything = true, bool demo = false)
    {
        var services = new ServiceCollection();
        // The kernel is built with RemoteAccess.Off, and the tests reach the services only through
        // the dispatcher mapped below.
        services.AddKernel(_temp.File("app"), _temp.File("profiles"), One.Kernel.RemoteAccess.Off, everything, demo: demo);
        IFeatureModule[] modules =
            [new FlimModule(), new RemoteModule(new RemoteOptions(_temp.File("wood"), "flim-tests")), new FlimRemoteModule()];
        foreach (var module in modules)
            module.ConfigureServices(services);
        _kernel = services.BuildServiceProvider();
        // Each RemoteService maps its methods onto the one dispatcher, so a single Dispatch call
        // reaches any of them by number. The recording is opened only after this, since Open goes
        // through the dispatcher.
        foreach (var service in _kernel.GetServices<RemoteService>())
            service.Map(_kernel, _dispatcher);
        Id = Call(OneMethod.Open, new OpenRequest { Path = Recording() }, DocumentInfo.Parser).Id;
    }

    /// The FLIM tests' sample with 400 photons every ms.
    string Recording() => new Flim.Sample(3, _ => 400).Write(_temp.File("cells.photons"));

    /// <summary>
    /// Converts the enum to its method number, sends the request's bytes with a 60 s timeout and
    /// parses the reply with the given parser.
    /// </summary>
    public T Call<T>(Enum method, IMessage request, MessageParser<T> parser) where T : IMessage<T> =>
        parser.ParseFrom(_dispatcher.Dispatch(Convert.ToUInt32(method), request.ToByteArray(),
            new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token));

    public FlimState Verb(FlimMethod method, IMessage request) => Call(method, request, FlimState.Parser);

    public ArrayReply Array(string name) => Call(FlimMethod.GetArray, new ArrayRequest { Id = Id, Name = name }, ArrayReply.Parser);

    /// <summary>
    /// Dispatches without a timeout and expects a RefusalException, returned so its Kind or Message
    /// can be checked.
    /// </summary>
    public RefusalException Refused(FlimMethod method, IMessage request) =>
        Assert.Throws<RefusalException>(() => _dispatcher.Dispatch((uint)method, request.ToByteArray(), CancellationToken.None));

    public void Dispose()
    {
        foreach (var document in _kernel.GetRequiredService<DocumentList>().ToList())
            document.Close();
        _kernel.Dispose();
        _temp.Dispose();
    }
}

public sealed class FlimServiceTests
{
    static RegionOutline Box(double from, double to) => new()
    {
        Shape = Proto.OneV1.RegionShape.Rectangle,
        Points = { new DetectorPoint { X = from, Y = from }, new DetectorPoint { X = to, Y = to } },
    };

    [Fact]
    public void EachGroupOfVerbsChangesTheStateItReports()
    {
        using var server = new FlimServer();
        var id = server.Id;
        var state = server.Call(FlimMethod.GetState, new DocumentRequest { Id = id }, FlimState.Parser);
        // 400 photons in each of 100 ms give 40 000, all in one frame before any split.
        Assert.Equal(40_000, state.Recording.Photons);
        Assert.Single(state.Frames);

        // Frames.
        state = server.Verb(FlimMethod.SplitFrames, new SplitRequest { Id = id, DurationMs = 25 });
        // 25 ms frames start at 0, 25, 50 and 75 ms, and each holds 25 × 400 = 10 000 photons.
        Assert.Equal([0L, 25, 50, 75], state.Frames.Select(f => f.StartMs));
        Assert.All(state.Frames, f => Assert.Equal(10_000, f.Photons));
        // Frame 2 becomes active, so the region added below lands on it.
        Assert.Equal(2, server.Verb(FlimMethod.SelectFrame, new IntRequest { Id = id, Value = 2 }).ActiveFrame);
        Assert.Equal("late", server.Verb(FlimMethod.RenameFrame, new RenameRequest { Id = id, Index = 3, Name = "late" })
            .Frames[3].Name);

        // Regions, on the active frame.
        state = server.Verb(FlimMethod.AddRegion, new AddRegionRequest { Id = id, Outline = Box(10, 40), Name = "cell" });
        Assert.Equal(["cell"], state.Frames[2].Regions);
        Assert.Equal(0, state.SelectedRegion);
        Assert.Empty(server.Verb(FlimMethod.RemoveRegion, new IntRequest { Id = id, Value = 0 }).Frames[2].Regions);

        // The model's spans, and the history undoing the removal.
        state = server.Verb(FlimMethod.SetTailSpan, new TimeWindowRequest { Id = id, Window = new() { FromNs = 3, ToNs = 9 } });
        Assert.Equal(3, state.Spans.Tail.FromNs);
        // The first Undo takes back the tail span and the second takes back the removal, bringing
        // the region back. The tail may be absent after an undo, hence the fallback to 0.
        state = server.Call(FlimMethod.Undo, new DocumentRequest { Id = id }, FlimState.Parser);
        Assert.NotEqual(3, state.Spans?.Tail?.FromNs ?? 0);
        Assert.Equal(["cell"], server.Call(FlimMethod.Undo, new DocumentRequest { Id = id }, FlimState.Parser).Frames[2].Regions);

        // Display and model: the pixel size halves the image; the active frame takes a model of its own.
        var side = server.Array("intensity").Shape[1];
        // 64 / side is the current pixel size, and doubling it halves the width. For example, side
        // 8 means a pixel size of 8, which is set to 16, giving a width of 4.
        server.Verb(FlimMethod.SetPixelSize, new IntRequest { Id = id, Value = 2 * (int)(64 / side) });
        Assert.Equal(side / 2, server.Array("intensity").Shape[1]);
        // state is still the first Undo's reply, taken before SetOwnModel.
        Assert.False(state.OwnModel);
        Assert.True(server.Verb(FlimMethod.SetOwnModel, new BoolRequest { Id = id, Value = true }).OwnModel);

        // A job: the fit of the active region ends with its kind and count.
        var job = server.Call(FlimMethod.Fit, new FitRequest { Id = id }, JobState.Parser);
        // Without All, the fit covers the active region only: one job of kind fit, one done of
        // one, with an empty message.
        Assert.Equal(("fit", 1, 1, ""), (job.Kind, job.Done, job.Total, job.Said));
        Assert.Contains("\"pixelSize\":", server.Call(FlimMethod.GetRecord, new DocumentRequest { Id = id }, FlimRecord.Parser).Json);
    }

    [Fact]
    public void ArraysComeWithTheirShapeAndDtypeAndResultsAsCsv()
    {
        using var server = new FlimServer();
        var id = server.Id;
        var intensity = server.Array("intensity");
        Assert.Equal("int32", intensity.Dtype);
        Assert.Equal(2, intensity.Shape.Count);
        // int32 elements take 4 bytes, so the data holds 4 × height × width bytes, and the pixel
        // counts sum to all 40 000 photons.
        Assert.Equal(4 * intensity.Shape[0] * intensity.Shape[1], intensity.Data.Length);
        Assert.Equal(40_000, MemoryMarshal.Cast<byte, int>(intensity.Data.Span).ToArray().Sum());

        var picture = server.Array("picture");
        Assert.Equal("uint8", picture.Dtype);
        // The picture has four bytes per pixel over the intensity's height and width, and the
        // lifetime image shares the intensity's shape.
        Assert.Equal([intensity.Shape[0], intensity.Shape[1], 4], picture.Shape);
        var lifetime = server.Array("lifetime");
        Assert.Equal("float32", lifetime.Dtype);
        Assert.Equal(intensity.Shape, lifetime.Shape);
        var decay = server.Array("decay");
        Assert.Equal("int32", decay.Dtype);
        Assert.Equal([256L], decay.Shape);

        // A transposed orientation turns the image arrays.
        server.Verb(FlimMethod.SetOrientation, new OrientationRequest { Id = id, Orientation = new() { Transposed = true } });
        int side = (int)intensity.Shape[1];
        var (was, turned) = (MemoryMarshal.Cast<byte, int>(intensity.Data.Span).ToArray(),
            MemoryMarshal.Cast<byte, int>(server.Array("intensity").Data.Span).ToArray());
        // Element i of the turned image is the original's row i % side, column i / side. With side
        // 8, turned[1] is was[8], which is row 1, column 0.
        Assert.Equal(Enumerable.Range(0, was.Length).Select(i => was[i % side * side + i / side]), turned);

        // A fit map exists only once fitted: before it the array is a state, an unknown name invalid.
        Assert.Equal(RefusalKind.State, server.Refused(FlimMethod.GetArray, new ArrayRequest { Id = id, Name = "map_tau" }).Kind);
        Assert.Equal(RefusalKind.Invalid, server.Refused(FlimMethod.GetArray, new ArrayRequest { Id = id, Name = "nothing" }).Kind);

        server.Verb(FlimMethod.SplitFrames, new SplitRequest { Id = id, DurationMs = 50 });
        // The region goes onto the 50 ms frames, and the photon count of the reply's first frame
        // bounds the region's decay sum from above.
        var frame = server.Verb(FlimMethod.AddRegion, new AddRegionRequest { Id = id, Outline = Box(0, 31) }).Frames[0];
        // The decay is the picked region's, as the plot shows it, not the frame's.
        Assert.InRange(MemoryMarshal.Cast<byte, int>(server.Array("decay").Data.Span).ToArray().Sum(), 1, frame.Photons - 1);
        // Fitting all covers frame 1, its region and frame 2, which makes three fits, matching the
        // three rows below.
        Assert.Equal(3, server.Call(FlimMethod.Fit, new FitRequest { Id = id, All = true }, JobState.Parser).Done);
        var rows = server.Call(FlimMethod.Results, new DocumentRequest { Id = id }, ResultsReply.Parser).Csv
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split(',')).ToArray();
        Assert.Equal(["frame", "region", "name", "model", "start_ms"], rows[0][..5]);
        Assert.Equal(4, rows.Length);
        // The region column is empty for a frame's own fit and holds 1 for the region.
        Assert.Equal([("Frame 1", ""), ("Frame 1", "1"), ("Frame 2", "")], rows[1..4].Select(r => (r[0], r[1])));
        // tau1_ns is found by its header name and parsed in the invariant culture, and every row
        // must have a positive lifetime.
        Assert.All(rows[1..], r => Assert.True(double.Parse(r[System.Array.IndexOf(rows[0], "tau1_ns")],
            System.Globalization.CultureInfo.InvariantCulture) > 0));

        // Fitted, every image comes as pages of the picture's height and width.
        server.Verb(FlimMethod.SetMode, new ModeRequest { Id = id, Mode = Proto.OneV1.FlimMode.Fitted });
        string[] images = ["intensity", "lifetime", "shown", "map_tau", "map_a", "map_a_err", "map_f",
            "phasor_g", "phasor_s", "phasor_tau_phi", "phasor_tau_m", "phasor_f", "phasor_labels"];
        // Every image ends in side × side, and map_a has a third, leading dimension of pages.
        Assert.All(images, name => Assert.Equal([side, side], server.Array(name).Shape.TakeLast(2)));
        // After intensity, the images use float32 and uint8 only, with float32 met first.
        Assert.Equal(["float32", "uint8"], images.Skip(1).Select(name => server.Array(name).Dtype).Distinct());
        Assert.Equal(3, server.Array("map_a").Shape.Count);
    }

    [Fact]
    public void TheDemoMarksImageArraysAndNotDataArrays()
    {
        ArrayReply intensity, decay;
        using (var full = new FlimServer())
            (intensity, decay) = (full.Array("intensity"), full.Array("decay"));
        using var demo = new FlimServer(everything: false, demo: true);
        var marked = demo.Array("intensity");
        Assert.Equal(intensity.Shape, marked.Shape);
        var (plain, written) = (MemoryMarshal.Cast<byte, int>(intensity.Data.Span).ToArray(),
            MemoryMarshal.Cast<byte, int>(marked.Data.Span).ToArray());
        // The mark takes the page's brightest value and changes nothing else.
        var changed = Enumerable.Range(0, plain.Length).Where(i => plain[i] != written[i]).ToArray();
        // At least one pixel is marked, each marked pixel holds the plain image's maximum, and the
        // decay comes back byte for byte the same.
        Assert.NotEmpty(changed);
        Assert.All(changed, i => Assert.Equal(plain.Max(), written[i]));
        Assert.Equal(decay.Data, demo.Array("decay").Data);
    }

    [Fact]
    public void ABadRegionOrWindowIsRefusedAsInvalid()
    {
        using var server = new FlimServer();
        var id = server.Id;
        var nowhere = new RegionOutline
        {
            Shape = Proto.OneV1.RegionShape.Ellipse,
            Points = { new DetectorPoint { X = double.NaN, Y = 1 }, new DetectorPoint { X = 5, Y = 5 } },
        };
        // An ellipse with a NaN coordinate is refused, and so is a request with no outline at all.
        Assert.Equal(RefusalKind.Invalid, server.Refused(FlimMethod.AddRegion, new AddRegionRequest { Id = id, Outline = nowhere }).Kind);
        Assert.Equal(RefusalKind.Invalid, server.Refused(FlimMethod.AddRegion, new AddRegionRequest { Id = id }).Kind);
        // A window from 5 ns to 2 ns runs backwards, and 9 is no defined FlimMode value.
        Assert.Equal(RefusalKind.Invalid, server.Refused(FlimMethod.SetPreviewWindow,
            new TimeWindowRequest { Id = id, Window = new() { FromNs = 5, ToNs = 2 } }).Kind);
        Assert.Equal(RefusalKind.Invalid, server.Refused(FlimMethod.SetMode,
            new ModeRequest { Id = id, Mode = (Proto.OneV1.FlimMode)9 }).Kind);
        // Nothing refused reached the analysis.
        var state = server.Call(FlimMethod.GetState, new DocumentRequest { Id = id }, FlimState.Parser);
        // None of the refused requests added a region to frame 0.
        Assert.Empty(state.Frames[0].Regions);
        Assert.Equal(RefusalKind.Missing, server.Refused(FlimMethod.GetState, new DocumentRequest { Id = Guid.NewGuid().ToString() }).Kind);
        // Every FLIM method is served: with no document named, each asks for one.
        Assert.All(Enum.GetValues<FlimMethod>()[1..], method =>
            Assert.Equal("'' is no document id", server.Refused(method, new DocumentRequest()).Message));
    }
}
