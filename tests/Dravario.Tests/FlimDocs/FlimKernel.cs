using Dravario.D7;
using Dravario.One.Flim;
using Dravario.One.Kernel;
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.Tests.FlimDocs;

/// A kernel of the test's own with the FLIM module, its files under a temporary folder.
sealed class FlimKernel : IDisposable
{
    public TempFolder Temp { get; } = new();

    public ServiceProvider Services { get; }

    public DocumentList Documents => Services.GetRequiredService<DocumentList>();

    public FlimKernel(bool everything = true, bool demo = false)
    {
        var services = new ServiceCollection();
        services.AddKernel(Temp.File("app"), Temp.File("profiles"), everything: everything, demo: demo);
        new FlimModule().ConfigureServices(services);
        Services = services.BuildServiceProvider();
    }

    /// A 100 ms recording of 256 positions a side: a bright disc over a dim field, each photon
    /// a 2.5 ns decay after a Gaussian response at 1.5 ns, 3 ps a channel.
    public string Recording(string name = "cells.photons")
    {
        const int perMs = 1500, ms = 100, count = perMs * ms;
        var random = new Random(1);
        ushort[] x = new ushort[count], y = new ushort[count], dt = new ushort[count];
        for (var i = 0; i < count; i++)
        {
            int px, py;
            do (px, py) = (random.Next(256), random.Next(256));
            while (Math.Pow(px - 128, 2) + Math.Pow(py - 128, 2) > 70 * 70 && random.NextDouble() < 0.7);
            var normal = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            var channel = random.NextDouble() < 0.02 ? random.Next(4096)
                : 500 + 30 * normal - 2500 / 3.0 * Math.Log(1 - random.NextDouble());
            (x[i], y[i], dt[i]) = ((ushort)px, (ushort)py, (ushort)(Math.Max(0, channel) % 4096));
        }
        var path = Temp.File(name);
        using var w = new D7FileWriter(path);
        w.CreateDataset<ushort>("/photons/x");
        w.CreateDataset<ushort>("/photons/y");
        w.CreateDataset<ushort>("/photons/dt");
        w.CreateDataset<ulong>("/photons/ms");
        w["/photons/TacChannel"] = "3";
        w["/photons/TacBits"] = "12";
        w["/photons/PositionBits"] = "8";
        w["FileGuid"] = "6f1d2c9e-3b7a-4e21-9a55-0c8d7e4f1a23";
        w.Append(x, "/photons/x");
        w.Append(y, "/photons/y");
        w.Append(dt, "/photons/dt");
        w.Append(Enumerable.Range(0, ms).Select(m => (ulong)(m * perMs)).ToArray(), "/photons/ms");
        return path;
    }

    /// The recording opened as a new analysis, settled, with its graph and commands.
    public async Task<(Document<FlimAnalysis> Document, FlimGraph Graph, FlimCommands Commands)> Open(string path)
    {
        var document = (Document<FlimAnalysis>)Documents.Open(path);
        await document.WhenSettled(CancellationToken.None);
        return (document, document.Services.GetRequiredService<FlimGraph>(),
            document.Services.GetRequiredService<FlimCommands>());
    }

    public void Dispose()
    {
        foreach (var document in Documents.ToList())
            document.Close();
        Services.Dispose();
        Temp.Dispose();
    }
}
