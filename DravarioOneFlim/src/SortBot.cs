using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// Photons sorted by position into a <see cref="Sorted2D{T}"/> – empty when
/// there are no photons to sort.
/// </summary>
public sealed class SortBot : Bot
{
	public readonly Input<Photons> Photons;
	public readonly Input<int> PixelSize;
	public readonly Output<Sorted2D<ushort>> Sorted;

	public SortBot()
	{
		Photons = AddInput<Photons>("photons");
		PixelSize = AddInput<int>("pixel size");
		Sorted = AddOutput<Sorted2D<ushort>>("sorted");
	}

	protected override Task RunBot(CancellationToken cancellationToken)
	{
		var photons = Photons.Value;
		Sorted.Set(photons == null ? null : Sort(photons, PixelSize.Value,
			cancellationToken));
		return Task.CompletedTask;
	}

	/// <summary>
	/// One image over the photons' positions, gridded at <paramref
	/// name="pixelSize"/>: each photon's position and arrival time filled in,
	/// the sorted grid disposed of again when the fill fails.
	/// </summary>
	public static Sorted2D<ushort> Sort(Photons photons, int pixelSize,
		CancellationToken ct = default)
	{
		var grid = new PixelGrid(photons.Of.Positions, pixelSize);
		// The grid covers from its first cell through first plus span, at the grid's side length.
		var sorted = new Sorted2D<ushort>(grid.First, grid.First + grid.Span,
			grid.Side);
		try { sorted.Fill(photons.X, photons.Y, photons.Dt,
			new ParallelOptions { CancellationToken = ct }); }
		catch { sorted.Dispose(); throw; }
		return sorted;
	}
}
