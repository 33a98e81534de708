using System.Collections.Concurrent;
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// The frame's photons pooled into one decay: their differences counted by channel.
/// </summary>
public sealed class DecayBot : Bot
{
    /// <summary>Photons a pass counts at a time.</summary>
    private const int PoolChunk = 1 << 20;

    public readonly Input<Photons?> Photons;
    public readonly Output<PooledDecay?> Decay;

    public DecayBot()
    {
        Photons = AddInput<Photons?>("photons");
        Decay = AddOutput<PooledDecay?>("decay");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Decay.Set(Photons.Value is { } photons
            ? Pool(photons, new ParallelOptions { CancellationToken = cancellationToken })
            : null);
        return Task.CompletedTask;
    }

    /// <summary>The photons' differences counted by channel; differences past the recording's
    /// channels, the TDC's 65535 clamp among them, are left out.</summary>
    public static PooledDecay Pool(Photons photons, ParallelOptions? options)
    {
        int channels = photons.Of.Channels;
        int[] counts = new int[channels];
        if (options == null)
            Count(photons.Dt, counts);
        else if (photons.Count > 0)
            _ = Parallel.ForEach(Partitioner.Create(0, photons.Count, PoolChunk), options,
                () => new int[channels],
                (range, _, own) => { Count(photons.Dt.AsSpan(range.Item1, range.Item2 - range.Item1), own); return own; },
                own => { lock (counts) for (var channel = 0; channel < channels; channel++) counts[channel] += own[channel]; });
        return new PooledDecay(counts, photons.ChannelPicoseconds);
    }

    /// <summary>The whole recording pooled, its differences read on <paramref name="tdcChannel"/>
    /// <paramref name="chunk"/> photons at a time.</summary>
    public static PooledDecay PoolWhole(Recording recording, int tdcChannel, ParallelOptions? options, int chunk)
    {
        int[] counts = new int[recording.Channels];
        for (long i = 0; i < recording.PhotonCount; i += chunk)
            Count(recording.ReadTimes(i, (int)Math.Min(chunk, recording.PhotonCount - i), options, tdcChannel), counts);
        // A TDC's differences are in units of the channel asked for, a TAC's in its own.
        return new PooledDecay(counts, recording.Tdc ? tdcChannel : recording.ChannelPicoseconds);
    }

    private static void Count(ReadOnlySpan<ushort> dt, int[] counts)
    {
        foreach (ushort clock in dt)
            if (clock < counts.Length)
                counts[clock]++;
    }
}
