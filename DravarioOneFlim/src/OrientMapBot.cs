using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>The per-pixel map in the frame's axes, turned: the fit is computed once and every further turn is the matching rotation of the result rather than a refit.</summary>
public sealed class OrientMapBot : Bot {
	/// <summary>The settled per-pixel map, if any.</summary>
	public readonly Input<FitMap> Map;
	/// <summary>The orientation to present in.</summary>
	public readonly Input<Orientation> Orientation;
	/// <summary>The map in the requested orientation, or null while no map exists.</summary>
	public readonly Output<FitMap> Turned;

	/// <summary>Constructs the bot.</summary>
	public OrientMapBot() {
		Map = AddInput<FitMap>("map");
		Orientation = AddInput<Orientation>("orientation");
		Turned = AddOutput<FitMap>("turned");
	}

	/// <inheritdoc />
	protected override Task RunBot(CancellationToken cancellationToken) {
		Turned.Set(Map.Value is { } map ? Turn(map, Orientation.Value, cancellationToken) : null);
		return Task.CompletedTask;
	}

	/// <summary>The map in an orientation, every layer turned by the factory.</summary>
	public static FitMap Turn(FitMap map, Orientation way, CancellationToken ct = default) {
		int width, height;
		// A transposed orientation swaps the axes, so a 4 by 3 map becomes 3 by 4.
		if (way.Transposed) { width = map.Height; height = map.Width; } else { width = map.Width; height = map.Height; }
		// Times, the root and the convergence counts are copied unchanged, as turning moves pixels
		// but changes no value.
		return map with {
			Width = width, Height = height,
			Amplitudes = map.Amplitudes.Select(image => OrientBot.Turn(image, map.Width, map.Height, way, ct).Values).ToArray(),
			Errors = map.Errors.Select(image => OrientBot.Turn(image, map.Width, map.Height, way, ct).Values).ToArray(),
			Shares = map.Shares.Select(image => OrientBot.Turn(image, map.Width, map.Height, way, ct).Values).ToArray(),
			Lifetime = OrientBot.Turn(map.Lifetime, map.Width, map.Height, way, ct).Values,
			Sigma = OrientBot.Turn(map.Sigma, map.Width, map.Height, way, ct).Values,
		};
	}
}
