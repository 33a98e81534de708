namespace Dravario.Gauss;

/// <summary>A partition of a histogram's bins into consecutive blocks, each with its summed counts.</summary>
public sealed class BlockPartition
{
    private readonly int[] _edges;
    private readonly long[] _counts;

    internal BlockPartition(int[] edges, long[] counts)
    {
        _edges = edges;
        _counts = counts;
    }

    /// <summary>The number of blocks.</summary>
    public int Count => _counts.Length;

    /// <summary>Block <paramref name="k"/>'s first bin.</summary>
    public int Start(int k) => _edges[Block(k)];

    /// <summary>The bin after block <paramref name="k"/>'s last.</summary>
    public int End(int k) => _edges[Block(k) + 1];

    /// <summary>Block <paramref name="k"/>'s bins.</summary>
    public int Width(int k) => End(k) - Start(k);

    /// <summary>Block <paramref name="k"/>'s counts.</summary>
    public long Counts(int k) => _counts[Block(k)];

    private int Block(int k) => DecayComponents.Component(k, Count);
}

/// <summary>
/// Scargle's Bayesian blocks for binned counts: the piecewise-constant partition of greatest fitness, each block
/// scoring N ln(N/T) for its N counts over T bins, less a prior per block set by the false-alarm probability.
/// </summary>
public static class BayesianBlocks
{
    /// <summary>The optimal partition of <paramref name="counts"/> by dynamic programming over the block ends.</summary>
    /// <exception cref="ArgumentException">No bins, or a negative count.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="falseAlarm"/> is not within (0, 1).</exception>
    public static BlockPartition Partition(ReadOnlySpan<int> counts, double falseAlarm)
    {
        int n = counts.Length;
        if (n == 0) throw new ArgumentException("no bins", nameof(counts));
        if (!(falseAlarm > 0 && falseAlarm < 1))
            throw new ArgumentOutOfRangeException(nameof(falseAlarm), falseAlarm, "must be within (0, 1)");
        var cumulative = new long[n + 1];
        for (int i = 0; i < n; i++)
        {
            if (counts[i] < 0) throw new ArgumentException("a count is negative", nameof(counts));
            cumulative[i + 1] = cumulative[i] + counts[i];
        }
        // Scargle et al. (2013), eq. 21: the prior on the number of blocks.
        double prior = 4 - Math.Log(73.53 * falseAlarm * Math.Pow(n, -0.478));
        var best = new double[n];
        var last = new int[n];
        for (int r = 0; r < n; r++)
        {
            double top = double.NegativeInfinity;
            int at = 0;
            for (int start = 0; start <= r; start++)
            {
                double count = cumulative[r + 1] - cumulative[start], width = r + 1 - start;
                double fit = (count > 0 ? count * Math.Log(count / width) : 0) - prior + (start > 0 ? best[start - 1] : 0);
                if (fit > top) { top = fit; at = start; }
            }
            best[r] = top;
            last[r] = at;
        }
        var starts = new List<int>();
        for (int end = n; end > 0; end = last[end - 1]) starts.Add(last[end - 1]);
        starts.Reverse();
        var edges = new int[starts.Count + 1];
        var sums = new long[starts.Count];
        for (int k = 0; k < starts.Count; k++) edges[k] = starts[k];
        edges[^1] = n;
        for (int k = 0; k < sums.Length; k++) sums[k] = cumulative[edges[k + 1]] - cumulative[edges[k]];
        return new BlockPartition(edges, sums);
    }
}
