using Dravario.D7;
using Dravario.One.Flim;
using Dravario.One.Kernel;
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.Tests.Flim;

/// A small TAC recording written by the test: 64 × 64 positions, 256 channels of 50 ps, 100 ms;
/// a 2 ns decay rising at channel 40 over a flat 2 % background, positions spread at random.
sealed class Sample
{
    public const int Positions = 64, Channels = 256, Rise = 40, Milliseconds = 100;
    public const double ChannelPs = 50, Lifetime = 2.0;

    public readonly ushort[] X, Y, Dt;
    /// Entry m is the photons before ms m.
    public readonly ulong[] Ms = new ulong[Milliseconds];

    public Sample(int seed = 7, Func<int, int> photonsInMs = null)
    {
        var random = new Random(seed);
        // Unless given, each ms holds a different count, so every frame has its own.
        var perMs = Enumerable.Range(0, Milliseconds).Select(photonsInMs ?? (m => 1500 + 10 * m)).ToArray();
        int count = perMs.Sum();
        X = new ushort[count]; Y = new ushort[count]; Dt = new ushort[count];
        for (int m = 0, at = 0; m < Milliseconds; at += perMs[m], m++)
            Ms[m] = (ulong)at;
        for (int i = 0; i < count; i++)
        {
            X[i] = (ushort)random.Next(Positions);
            Y[i] = (ushort)random.Next(Positions);
            Dt[i] = (ushort)(random.NextDouble() < 0.02 ? random.Next(Channels) : Decay(random));
        }
    }

    static int Decay(Random random)
    {
        // Drawn again past the last channel, which keeps the decay's shape inside the channels.
        while (true)
        {
            int channel = Rise + (int)(-Lifetime * Math.Log(1 - random.NextDouble()) * 1000 / ChannelPs);
            if (channel < Channels) return channel;
        }
    }

    public string Write(string path)
    {
        using var w = new D7FileWriter(path);
        w.CreateDataset<ushort>("/photons/x");
        w.CreateDataset<ushort>("/photons/y");
        w.CreateDataset<ushort>("/photons/dt");
        w.CreateDataset<ulong>("/photons/ms");
        w["/photons/TacChannel"] = "50";
        w["/photons/TacBits"] = "8";
        w["/photons/PositionBits"] = "6";
        w["FileGuid"] = "5a3c9e8e-0d39-4c3e-9d2b-8f1e6f1d2a01";
        w["SystemSerialNumber"] = "SN-1";
        w.Append(X, "/photons/x");
        w.Append(Y, "/photons/y");
        w.Append(Dt, "/photons/dt");
        w.Append(Ms, "/photons/ms");
        return path;
    }

    /// The photons of milliseconds [start, stop).
    public IEnumerable<int> Span(long start, long stop) =>
        Enumerable.Range((int)Ms[start], (int)((stop < Milliseconds ? (long)Ms[stop] : X.Length) - (long)Ms[start]));
}

/// The program's composition around one FLIM document opened on the sample: the kernel, the FLIM
/// module, the document list opening the .photons file, and the document's own graph and commands.
sealed class FlimRig : IDisposable
{
    readonly FlimDocs.FlimKernel _kernel;

    public readonly Sample Sample = new();
    public readonly Document<FlimAnalysis> Document;
    public FlimGraph Graph => Document.Services.GetRequiredService<FlimGraph>();
    public FlimCommands Commands => Document.Services.GetRequiredService<FlimCommands>();
    public FlimFits Fits => Document.Services.GetRequiredService<FlimFits>();

    /// <param name="licensed">Builds the kernel with every feature granted, as a source copy is.</param>
    public FlimRig(bool licensed = true)
    {
        _kernel = new FlimDocs.FlimKernel(everything: licensed);
        var path = Sample.Write(_kernel.Temp.File("sample.photons"));
        Document = (Document<FlimAnalysis>)_kernel.Documents.Open(path, remote: true);
        Document.Loop.TickCompleted += report =>
        {
            foreach (var (bot, exception) in report.Failures)
                Failures.Enqueue($"{bot.Name}: {exception?.GetType().Name} {exception?.Message}");
        };
    }

    /// The bots that failed in a tick since the document opened, with why.
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Failures = new();

    public FlimAnalysis Analysis => Document.Content.Value;

    public Task Settled() => Document.WhenSettled(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

    public void Dispose() => _kernel.Dispose();
}
