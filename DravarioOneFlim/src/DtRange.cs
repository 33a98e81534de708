using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// Where the signal lies on the clock: <see cref="Range"/> is its extent,
/// <see cref="Floor"/> runs from its start to its peak when the peak lies
/// past the start, <see cref="BeforeRise"/> is where the rise begins when
/// that lies past the start, and <see cref="Period"/> is the span between
/// the signal's outer edges.
/// </summary>
public sealed record DtRange(TimeWindow Range, TimeWindow? Floor,
	double? BeforeRise = null, double? Period = null);

/// <summary>
/// Where a decay's signal lies on its clock – the plateau the fit bins
/// over, found from a Bayesian-block partition of the histogram: only
/// blocks wide and full enough count as signal.
/// </summary>
public static class DtRangeFinder
{
	/// <summary>The width of a block taken as plateau.</summary>
	public const int LongBlock = 32;

	/// <summary>The mass of a block worth being part of the shape.</summary>
	public const int MinimumCounts = 10;

	/// <summary>The false-alarm probability of the block partition.</summary>
	public const double FalseAlarm = 0.01;

	/// <summary>
	/// The most cells the edge scan runs over; a longer histogram is folded
	/// into this many and the edges found are scaled back.
	/// </summary>
	public const int Cells = 4096;

	/// <summary>
	/// The signal's extent in nanoseconds, from the recording's times read on
	/// <paramref name="tdcChannel"/> in chunks; null when no signal is found.
	/// </summary>
	public static DtRange Guess(Recording recording,
		int tdcChannel = 1, ParallelOptions options = null,
		int chunk = 1 << 24)
	{
		var counts = new int[recording.Channels];
		for (long i = 0; i < recording.PhotonCount; i += chunk)
		{
			var n = (int)Math.Min(chunk, recording.PhotonCount - i);
			foreach (var t in recording.ReadTimes(i, n, options, tdcChannel))
				if (t < counts.Length) counts[t]++;
		}
		// With a TDC the channel number sets the scale; otherwise channel picoseconds over 1000
		// give nanoseconds per bin, e.g. 25 ps gives 0.025 ns.
		var ns = (recording.Tdc
			? tdcChannel : recording.ChannelPicoseconds) / 1000d;
		var (start, end, peak) = Find(counts, out var edges);
		// This triple is exactly what Find returns when it finds no signal.
		if (start == 0 && end == counts.Length && peak == 0) return null;
		var before = TailFitter.BeforeRise(counts, start, end);
		return new DtRange(new(start * ns, end * ns),
			peak <= start ? null
			: new(start * ns, peak * ns),
			before <= start ? null : before * ns,
			(edges.End - edges.Start) * ns);
	}

	/// <summary>
	/// The signal's start, end and peak, from where its mass is; the whole
	/// histogram and no peak when none is found.
	/// </summary>
	public static (int Start, int End, int Peak) Find(
		ReadOnlySpan<int> counts) => Find(counts, out _);

	/// <summary>
	/// <see cref="Find(ReadOnlySpan{int})"/>, and the outer edges of the
	/// blocks the signal was found in.
	/// </summary>
	public static (int Start, int End, int Peak) Find(
		ReadOnlySpan<int> counts, out (int Start, int End) edges)
	{
		var n = counts.Length;
		var first = counts.IndexOfAnyExcept(0);
		edges = (0, n);
		if (first < 0) return (0, n, 0);
		var last = counts.LastIndexOfAnyExcept(0) + 1;

		// A long histogram is folded into at most Cells sums, the edges are
		// found over those and scaled back, kept within the non-empty bins.
		if (n > Cells)
		{
			// Bins per cell, rounded up: 10000 bins give 3 per cell and 3334 cells, never more
			// than Cells.
			var folded = (n + Cells - 1) / Cells;
			var sums = new int[(n + folded - 1) / folded];
			for (int i = 0; i < n; i++) sums[i / folded] += counts[i];
			var (sFirst, sLast, sPeak) = Find(sums, out var sEdges);
			// Scaled edges are clamped to the first and last non-empty bins, since a folded cell
			// can begin or end on empty ones.
			var start = sFirst == 0 ? 0
				: Math.Max(first, sFirst * folded);
			edges = (sEdges.Start == 0 ? 0
				: Math.Max(first, sEdges.Start * folded),
				sEdges.End == sums.Length ? n
				: Math.Min(last, sEdges.End * folded));
			return (start, sLast == sums.Length ? n
				: Math.Min(last, sLast * folded),
				sPeak > sFirst ? Math.Min(n, sPeak * folded)
				: start);
		}
		var peak = first;
		for (int i = first; i < last; i++)
			if (counts[i] > counts[peak]) peak = i;
		var blocks = Dravario.Gauss.BayesianBlocks.Partition(
			counts, FalseAlarm);
		const int inset = 16;
		var start2 = 0;
		var end = n;
		var flat = 0;
		// The first live block at or before the peak opens the range; the start is moved a further
		// 16 bins inside, off the block's edge.
		for (int k = 0; k < blocks.Count && blocks.Start(k) <= peak; k++)
			if (Alive(blocks, k))
			{
				edges.Start = blocks.Start(k) == 0 ? 0 : Math.Max(
					first, blocks.Start(k));
				// A block starting at zero keeps the start at zero, with no inset.
				start2 = blocks.Start(k) == 0 ? 0 :
					edges.Start + inset;
				flat = blocks.End(k);
				break;
			}
		// Scanning back from the end, the last live block ending past the peak closes the range,
		// moved 16 bins inside unless it reaches the end.
		for (int k = blocks.Count - 1; k >= 0 && blocks.End(k) > peak; k--)
			if (Alive(blocks, k))
			{
				edges.End = blocks.End(k) == n ? n
					: Math.Min(last, blocks.End(k));
				end = blocks.End(k) == n ? n : edges.End - inset;
				break;
			}
		// When the insets cross, for a narrow signal, the result is the same as finding no signal.
		if (end <= start2) { edges = (0, n); return (0, n, 0); }
		// The peak is the end of the opening block, clamped into the start to end range.
		return (start2, end, Math.Max(start2, Math.Min(flat, end)));
	}

	private static bool Alive(Dravario.Gauss.BlockPartition blocks, int k)
	{
		// A block counts only when it is both wide and full enough: width
		// alone would let a run of silent cells open the range across the
		// background.
		return blocks.Width(k) >= LongBlock
			&& blocks.Counts(k) >= MinimumCounts;
	}
}
