using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>The recording's photons per time bin, for the timeline panel.</summary>
/// <param name="BinSeconds">The width of a bin, in seconds.</param>
/// <param name="Counts">The photons of each bin, from the recording's start.</param>
public sealed record Timeline(double BinSeconds, long[] Counts);

/// <summary>
/// Counts the photons of the recording per bin of whole milliseconds, at most
/// <see cref="MaxBins"/> bins; nothing without a millisecond index.
/// </summary>
public sealed class TimelineBot : Bot
{
    private const int MaxBins = 1000;

    public readonly Input<MsIndex?> Index;
    public readonly Output<Timeline?> Timeline;

    public TimelineBot()
    {
        Index = AddInput<MsIndex?>("index");
        Timeline = AddOutput<Timeline?>("timeline");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        if (Index.Value is not { End: > 0 } index)
        {
            Timeline.Set(null);
            return Task.CompletedTask;
        }

        // The bin is as many whole milliseconds as keep the bins to MaxBins: 2500 ms give 3 ms
        // bins, 834 of them.
        long width = (index.End + MaxBins - 1) / MaxBins;
        var counts = new long[(index.End + width - 1) / width];
        for (int k = 0; k < counts.Length; k++)
            counts[k] = index.PhotonsBefore((k + 1) * width) - index.PhotonsBefore(k * width);
        Timeline.Set(new Timeline(width / 1000.0, counts));
        return Task.CompletedTask;
    }
}
