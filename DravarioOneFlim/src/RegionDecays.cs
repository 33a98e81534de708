using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// A finished map cut into per-region decays. One bot does the pooling, so
/// everything that reads a region's decay reads the same histogram.
/// </summary>
public sealed record RegionDecays(Photons Of, RegionMap Map,
    PooledDecay[] Decays);

/// <summary>
/// Every region's photons pooled by the map, each into its own histogram.
/// Empty when there is no map, or its geometry no longer matches the
/// photons – one pixel per position, a map may have been made for any size.
/// </summary>
public sealed class RegionDecaysBot : Bot
{
	public readonly Input<Photons> Photons;
	public readonly Input<RegionMap> Map;
	public readonly Output<RegionDecays> Decays;

	public RegionDecaysBot()
	{
		Photons = AddInput<Photons>("photons");
		Map = AddInput<RegionMap>("map");
		Decays = AddOutput<RegionDecays>("decays");
	}

	protected override Task RunBot(CancellationToken cancellationToken)
	{
		var photons = Photons.Value;
		var map = Map.Value;
		// Positions must match exactly, since the map holds one pixel per position; a map made for
		// another size yields null rather than a wrong pooling.
		Decays.Set(photons != null && map != null &&
			map.Positions == photons.Of.Positions
			? new RegionDecays(photons, map, map.Pool(photons,
				new ParallelOptions { CancellationToken = cancellationToken }))
			: null);
		return Task.CompletedTask;
	}
}

/// <summary>
/// The histogram one selection picks: the whole file's when it picks none,
/// a region's when it does.
/// </summary>
public sealed class RootDecayBot : Bot
{
	public readonly Input<PooledDecay> Frame;
	public readonly Input<RegionDecays> Regions;
	public readonly Input<int> Selected;
	public readonly Output<PooledDecay> Decay;

	public RootDecayBot()
	{
		Frame = AddInput<PooledDecay>("frame");
		Regions = AddInput<RegionDecays>("regions");
		Selected = AddInput<int>("selected");
		Decay = AddOutput<PooledDecay>("decay");
	}

	protected override Task RunBot(CancellationToken cancellationToken)
	{
		var selected = Selected.Value;
		var regions = Regions.Value;
		// A negative selection, or one past the last region, falls back to the whole file's
		// histogram, as does a missing region set.
		Decay.Set(regions != null && selected >= 0 && selected < regions.Decays.Length
			? regions.Decays[selected] : Frame.Value);
		return Task.CompletedTask;
	}
}
