using Dravario.Forky;
using Dravario.Gauss;
using Dravario.Runtime;
using Dravario.Runtime.Collections;
using Dravario.Runtime.Histogram;

namespace Dravario.One.Flim;

/// <summary>The region fit of an image, per pixel. The shown row is poured over its region, and every other row of that frame is poured over its own region.</summary>
public sealed class MapBot : Bot {
	/// <summary>The sorted measurement.</summary>
	public readonly Input<Sorted2D<ushort>> Sorted;
	/// <summary>The shown row.</summary>
	public readonly Input<ResultRow> Row;
	/// <summary>Every row of the board; the rows of the shown frame decide which regions are poured over.</summary>
	public readonly Input<ValueList<ResultRow>> Rows;
	/// <summary>The image regions.</summary>
	public readonly Input<Flim.RegionMap> Regions;
	/// <summary>The pixel size the regions were built for.</summary>
	public readonly Input<int> PixelSize;
	/// <summary>Whether the pouring is wanted at all.</summary>
	public readonly Input<bool> Wanted;
	/// <summary>The pooled decay; a measured response is used only when it matches its channel count.</summary>
	public readonly Input<PooledDecay> Decay;
	/// <summary>The measured response the answers fit with.</summary>
	public readonly Input<ResponseDecay> Response;
	/// <summary>The frame the board belongs to; the settled map is memoized under it.</summary>
	public readonly Input<FrameKey> Frame;
	/// <summary>The minimum photons an image pixel needs before the amplitude of a curve is fitted to it.</summary>
	public readonly Input<int> Photons;
	/// <summary>The per-pixel map poured over the regions, or null while it is not wanted.</summary>
	public readonly Output<FitMap> Map;

	/// <summary>The settled per-pixel grids the analyzer holds (Dravario.Runtime.Collections.Memo), or null while none holds them.</summary>
	public Memo<object, object>? Held { get; set; }

	/// <summary>Constructs the bot.</summary>
	public MapBot() {
		Sorted = AddInput<Sorted2D<ushort>>("sorted");
		Row = AddInput<ResultRow>("row");
		Rows = AddInput<ValueList<ResultRow>>("rows");
		Regions = AddInput<Flim.RegionMap>("regions");
		PixelSize = AddInput<int>("pixel size");
		Wanted = AddInput<bool>("wanted");
		Decay = AddInput<PooledDecay>("decay");
		Response = AddInput<ResponseDecay>("response");
		Frame = AddInput<FrameKey>("frame");
		Photons = AddInput<int>("photons");
		Map = AddOutput<FitMap>("map");
	}

	/// <inheritdoc />
	protected override Task RunBot(CancellationToken cancellationToken) {
		if (Wanted.Value && Row.Value is { } picked) {
			// Every region keeps its own answer: the pour below pours each region out of that region's stored answer rather than out of the picked one.
			var rows = Siblings(Rows.Value, picked);
			// Without a frame there is no key, so the map is composed every run and never held.
			var key = Frame.Value is { } frame ? new MapKey(frame, picked, rows, Response.Value, Photons.Value) : null;
			// The key holds the rows and the response, so a changed answer or response misses the
			// memo and refits rather than returning a stale map.
			if (key is not null && Held?.Get(key) is FitMap settled) {
				Map.Set(settled);
				return Task.CompletedTask;
			}
			var map = Compose(Sorted.Value, picked, rows, Regions.Value, PixelSize.Value, Decay.Value, Response.Value, Photons.Value, cancellationToken);
			// A null map is never held, so a board with nothing fitted is composed again on the
			// next run.
			if (key is not null && map is not null)
				Held?.Put(key, map);
			Map.Set(map);
		} else Map.Set(null);
		return Task.CompletedTask;
	}

	/// <summary>The rows of the picked row's frame, with the picked region's row replaced by the picked row; every other region's row stands. Other frames fall away.</summary>
	public static ValueList<ResultRow> Siblings(ValueList<ResultRow> rows, ResultRow picked) =>
		new(from r in rows ?? new(Array.Empty<ResultRow>()) where r.Frame == picked.Frame select r.Region == picked.Region ? picked : r);

	/// <summary>Composes the per-pixel map over the regions of the shown board, on the calling thread. A pixel is filled from the answer of the region it lies in and from none outside.</summary>
	public static FitMap? Compose(Sorted2D<ushort>? sorted, ResultRow picked, ValueList<ResultRow> rows, RegionMap? regions, int pixelSize, PooledDecay? decay, ResponseDecay? response, int photons, CancellationToken ct) {
		if (sorted is null)
			return null;
		int pixels = sorted.XBins * sorted.YBins;
		// The regions owning the image pixels, built at the pixel size the analyzer used.
		var owner = new int[pixels];
		// Minus one marks a pixel no region owns; no row's region equals it, so such pixels stay
		// NaN in every fitted map.
		owner.AsSpan().Fill(-1);
		if (regions is { }) {
			var grid = new PixelGrid(regions.Positions, pixelSize);
			for (int i = 0; i < pixels; i++) {
				// Each pixel is sampled at the centre of its square in region coordinates: with
				// First 0 and Size 4, pixel 5 of a 3-wide image lies at x = 2*4+2 = 10, y = 1*4+2
				// = 6.
				int x = grid.First + i % sorted.XBins * grid.Size + grid.Size / 2;
				int y = grid.First + i / sorted.XBins * grid.Size + grid.Size / 2;
				ulong mask = regions.RegionsAt(x, y);
				// Regions are tested in ascending order and a later match overwrites an earlier
				// one, so where regions overlap the highest-numbered region with a fresh row owns
				// the pixel; only the first 64 regions can show in the mask.
				for (int r = 0; r < regions.Outlines.Count; r++)
					if ((mask >> r & 1) != 0 && rows.Any(row => row.Region == r && Fresh(row, decay, response) is not null))
						owner[i] = r;
			}
		}
		// Every fresh answer of the board is fitted over its own pixels, in the board's order; a region with no row keeps none, and a region's answer serves only the pixels its row owns.
		var fitted = new List<(ResultRow Row, FitMap Map)>();
		foreach (var row in rows)
			if (Fresh(row, decay, response) is { } result) {
				// A row whose region owns no pixel is not fitted at all, which also keeps a
				// zero-length batch out of the amplitude fit.
				var pixelSet = Enumerable.Range(0, pixels).Where(i => owner[i] == row.Region).ToArray();
				if (pixelSet.Length > 0)
					fitted.Add((row, Run(sorted, row.Name, result, ct, Measured(decay, response), photons, pixelSet)));
			}
		if (fitted.Count == 0)
			return null;
		// The picked region's map is the base; the other maps fill in their finite pixels and any pixel the base left unsettled, the lifetime and the sigma of a pixel always taken together.
		var answer = (from p in fitted where p.Row.Region == picked.Region select p.Map).FirstOrDefault() ?? fitted[0].Map;
		var lifetime = (float[])answer.Lifetime.Clone();
		var sigma = (float[])answer.Sigma.Clone();
		foreach (var (_, map) in fitted)
			if (map != answer)
				for (int i = 0; i < pixels; i++)
					if (float.IsFinite(map.Lifetime[i]) || !float.IsFinite(lifetime[i]))
						(lifetime[i], sigma[i]) = (map.Lifetime[i], map.Sigma[i]);
		// The base's component lifetimes, amplitudes and shares remain those of the base answer
		// alone; only the lifetime and the sigma are merged.
		return answer with { Lifetime = lifetime, Sigma = sigma };
	}

	/// <summary>The row's answer when it is not stale, has components, and any measured response it needs is on hand; otherwise null.</summary>
	private static FlimResult? Fresh(ResultRow row, PooledDecay? decay, ResponseDecay? response) =>
		row is { Stale: false, Result: { Components.Count: > 0 } result } && (result.Model.Kind != ModelKind.MeasuredIrf || Measured(decay, response) is not null) ? result : null;

	/// <summary>The response the answers fit with, but only where it belongs to the pooled decay: a response measured on another channel count would misalign the convolution with the convolved histograms.</summary>
	private static ResponseDecay? Measured(PooledDecay? decay, ResponseDecay? response) =>
		decay is null || response is null || response.Decay.Photons.Length != decay.Photons.Length ? null : response;

	/// <summary>The per-pixel map of a settled answer over the whole frame, synchronously.</summary>
	public static FitMap? For(Sorted2D<ushort>? sorted, ResultRow? row, PooledDecay? decay, ResponseDecay? response, int photons, CancellationToken ct) =>
		sorted is null || row is null || Fresh(row, decay, response) is not { } result ? null : Run(sorted, row.Name, result, ct, Measured(decay, response), photons);

	/// <summary>The per-pixel fit of a finished answer over the whole frame, or over the given pixels only, synchronously.</summary>
	public static FitMap Run(Sorted2D<ushort> sorted, string root, FlimResult result, CancellationToken ct = default, ResponseDecay? measured = null, int photons = 10, int[]? pixels = null) {
		// The component lifetimes are converted to channels, and FitBasis builds the bins and the shapes the fit runs on, with the measured response when one is given.
		double nanoseconds = result.ChannelPicoseconds / 1000d;
		var times = result.Components.Select(c => c.Lifetime).ToArray();
		// Lifetimes are in nanoseconds, so a 2.5 ns component at 25 ps per channel becomes 2.5 /
		// 0.025 = 100 channels.
		var channels = times.Select(t => t / nanoseconds).ToArray();
		var basis = FitBasis.Of(result, nanoseconds, channels, measured);
		// The bins' table maps the channels onto the bins the histograms are accumulated in.
		var bins = basis.Bins;
		var table = new int[bins.Channels];
		bins.Table(table);
		IHistogramSource source = new Sorted2DBinnedHistograms<ushort>(sorted, basis.From, table, bins.Count);
		// The picked view keeps the fit's index i pointing at pixels[i], which the loop below uses
		// to place each result in the full frame.
		if (pixels is not null)
			source = new PickedHistograms(source, pixels);
		var map = AmplitudeMap.Run(new AmplitudeMapBatch(source, 0, basis.Shapes) { MinimumCount = photons }, ct);
		// The fit may return early when cancelled; this throws before a partial map can be turned
		// into a result.
		ct.ThrowIfCancellationRequested();
		int pixelCount = sorted.XBins * sorted.YBins, components = times.Length, converged = 0, failed = 0;
		// One layer per component for the amplitudes, the errors and the shares, plus the mean lifetime and its error; a picked pixel is written at its place in the frame.
		var amplitudes = Enumerable.Range(0, components).Select(_ => Blank(pixelCount)).ToArray();
		var errors = Enumerable.Range(0, components).Select(_ => Blank(pixelCount)).ToArray();
		var shares = Enumerable.Range(0, components).Select(_ => Blank(pixelCount)).ToArray();
		var lifetime = Blank(pixelCount);
		var sigma = Blank(pixelCount);
		// Pixels not fitted, those outside the given set, stay NaN in every layer.
		for (int i = 0; i < map.Count; i++) {
			int pixel = pixels is null ? i : pixels[i];
			var view = map[i];
			double amplitude = 0, weighted = 0;
			for (int m = 0; m < components; m++) {
				amplitudes[m][pixel] = (float)view.Amplitude(m);
				errors[m][pixel] = (float)view.Error(m);
				amplitude += view.Amplitude(m);
				weighted += view.Amplitude(m) * times[m];
			}
			// The converged and the timed-out endings are counted.
			bool converging = view.Termination is Termination.Converged;
			converged += converging ? 1 : 0;
			failed += view.Termination is Termination.TooFewCounts or Termination.NoConvergence ? 1 : 0;
			// A pixel counts as settled only when the fit converged with positive total amplitude;
			// otherwise its lifetime, shares, amplitudes and sigma are NaN, while the errors stay
			// as fitted.
			bool settled = converging && amplitude > 0;
			// Here amplitude may be zero, giving NaN or infinity; that mean is only stored for
			// settled pixels.
			double mean = weighted / amplitude;
			lifetime[pixel] = settled ? (float)mean : float.NaN;
			// The error of the mean lifetime is propagated from the amplitude errors to first order, so it is an approximation rather than the exact figure.
			double sigmaSquared = 0;
			for (int m = 0; m < components; m++) {
				shares[m][pixel] = settled ? (float)(view.Amplitude(m) / amplitude) : float.NaN;
				if (!settled)
					amplitudes[m][pixel] = float.NaN;
				// This is the derivative of the amplitude-weighted mean by each amplitude times
				// that amplitude's error; e.g. lifetimes 1 and 3 with amplitudes 1 and 1 give mean
				// 2, and an error of 0.5 on each gives deltas of 0.5 and so sigma sqrt(0.5) ≈
				// 0.71.
				double delta = (times[m] - mean) / amplitude * view.Error(m);
				// Non-finite terms, such as from a NaN error, are dropped instead of poisoning the
				// sum.
				if (double.IsFinite(delta))
					sigmaSquared += delta * delta;
			}
			sigma[pixel] = settled ? (float)Math.Sqrt(sigmaSquared) : float.NaN;
		}
		return new FitMap(sorted.XBins, sorted.YBins, root, times, amplitudes, errors, shares, lifetime, sigma, converged, failed);
	}

	/// <summary>
	/// NaN rather than zero marks a pixel without a value, which the merge and the shown image tell
	/// apart from a zero lifetime.
	/// </summary>
	private static float[] Blank(int n) {
		var grid = new float[n];
		grid.AsSpan().Fill(float.NaN);
		return grid;
	}
}

/// <summary>The histograms of a source at a chosen list of indices, in that order.</summary>
internal sealed class PickedHistograms : IHistogramSource {
	private readonly IHistogramSource source;
	private readonly int[] indices;

	/// <summary>Constructs the view.</summary>
	public PickedHistograms(IHistogramSource source, int[] indices) {
		this.source = source;
		this.indices = indices;
	}

	/// <inheritdoc />
	public int Count => indices.Length;

	/// <inheritdoc />
	public int Channels => source.Channels;

	/// <inheritdoc />
	public void CopyTo(int histogram, int channel, Span<int> destination) => source.CopyTo(indices[histogram], channel, destination);
}
