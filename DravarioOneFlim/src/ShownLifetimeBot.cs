using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>The lifetime image the shown kind of result decides on: the enhanced buffer's or the original's per-pixel map when fitted, the average phasor picture for the phasor kinds, and the quick picture otherwise or while the chosen one is absent.</summary>
public sealed class ShownLifetimeBot : Bot {
	/// <summary>The quick phasor picture.</summary>
	public readonly Input<LifetimeImage> Quick;
	/// <summary>The settled per-pixel map.</summary>
	public readonly Input<FitMap> Map;
	/// <summary>The settled per-pixel map of the enhanced buffer, shown in place of the original's map while it is present.</summary>
	public readonly Input<FitMap> EnhancedMap;
	/// <summary>The average phasor picture, shown while the phasor or fluorescence results are the wanted kind.</summary>
	public readonly Input<PhasorMap> Phasors;
	/// <summary>The chosen fit kind, deciding which of the pictures wins.</summary>
	public readonly Input<FlimMode> Mode;
	/// <summary>The lifetime image of the region analyzer.</summary>
	public readonly Output<LifetimeImage> Lifetime;

	/// <summary>Constructs the bot.</summary>
	public ShownLifetimeBot() {
		Quick = AddInput<LifetimeImage>("quick");
		Map = AddInput<FitMap>("map");
		EnhancedMap = AddInput<FitMap>("enhanced map");
		Phasors = AddInput<PhasorMap>("phasors");
		Mode = AddInput<FlimMode>("mode");
		Lifetime = AddOutput<LifetimeImage>("lifetime");
	}

	/// <inheritdoc />
	protected override Task RunBot(CancellationToken cancellationToken) {
		// The fitted mode shows the enhanced buffer's map before the original's, the phasor kinds show the average phasor picture, and the quick picture stands in otherwise.
		Lifetime.Set(Mode.Value switch {
			FlimMode.Fitted => EnhancedMap.Value is { } enhanced ? new LifetimeImage(enhanced.Width, enhanced.Height, enhanced.Lifetime) { Sigma = enhanced.Sigma } : Map.Value is { } map ? new LifetimeImage(map.Width, map.Height, map.Lifetime) { Sigma = map.Sigma } : Quick.Value,
			FlimMode.Phasor or FlimMode.Cursors when Phasors.Value is { } image => new LifetimeImage(image.Width, image.Height, image.TauPhi),
			_ => Quick.Value,
		});
		return Task.CompletedTask;
	}
}
