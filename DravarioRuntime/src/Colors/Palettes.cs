using Dravario.Runtime.Colors.Cet;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Static class containing various color palette generation methods.
/// </summary>
public static class Palettes
{
	/// <summary>
	/// Creates a color palette from a named CET color map.
	/// </summary>
	/// <param name="name">Name of the CET color map.</param>
	/// <returns>Array of ARGB colors forming the palette.</returns>
	public static ArgbColor[] Cet(string name)
	{
		// The map is built in LAB and converted once per entry.
		var map = new CMap(ColorCETLibrary.Get(name));
		return Srgb(map);
	}

	/// <summary>
	/// Creates a spectrum color palette with standard hues.
	/// </summary>
	/// <returns>Array of ARGB colors forming the spectrum palette.</returns>
	public static ArgbColor[] Spectrum()
	{
		var options = ColorCETLibrary.Get("R2");
		// Inserting a point at the front makes the map start from this blue before the R2 points.
		options.ColorPoints.Insert(0, new LabColorF(55, 66.85, -66.85)); // start from blue

		var map = new CMap(options);
		return Srgb(map);
	}

	private static ArgbColor[] Srgb(CMap map)
	{
		// Every conversion uses the D65 default.
		return [.. map.Line.Select(lab => lab.ToXYZ().ToRGB().ToArgb())];
	}

	/// <summary>
	/// Creates a hue-by-luminance palette where each hue gets a varying brightness/luminance.
	/// </summary>
	/// <param name="hues">Array of hue colors.</param>
	/// <param name="levels">Number of brightness levels per hue.</param>
	/// <returns>Array of colors ordered as: hue1-level1, hue1-level2, ..., hue2-level1, ...</returns>
	public static ArgbColor[] HueByBrightness(ReadOnlySpan<ArgbColor> hues, int levels)
	{
		// At least 2 levels are needed so that levels - 1 is never zero in the fraction below.
		ArgumentOutOfRangeException.ThrowIfLessThan(levels, 2);
		var palette = new ArgbColor[hues.Length * levels];

		// The ramp runs linearly in LAB from black to the hue. Level 0 is black and the last level
		// is the hue itself; with 3 levels the fractions are 0, 0.5 and 1.
		LabColorF black = default(RgbColorF).ToLAB();

		for (int hi = 0; hi < hues.Length; hi++)
		{
			var hue = (RgbColorF)hues[hi];
			LabColorF hueLab = hue.ToLAB();

			for (int li = 0; li < levels; li++)
			{
				double fraction = li / (double)(levels - 1);

				palette[hi * levels + li] = new LabColorF(
					l: black.L + fraction * (hueLab.L - black.L),
					a: black.A + fraction * (hueLab.A - black.A),
					b: black.B + fraction * (hueLab.B - black.B)
				).ToXYZ().ToRGB().ToArgb();
			}
		}

		return palette;
	}

	/// <summary>
	/// Resamples a palette to <paramref name="n"/> evenly-spaced entries by nearest-neighbor sampling.
	/// </summary>
	/// <param name="palette">Source palette; must not be empty.</param>
	/// <param name="n">Number of entries in the resulting palette.</param>
	public static ArgbColor[] Sample(ReadOnlySpan<ArgbColor> palette, int n)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(n, 2);
		var result = new ArgbColor[n];

		for (int i = 0; i < n; i++)
		{
			// Integer division keeps the first and last entries. For example, a 10-entry palette
			// sampled to 4 takes indices 0, 3, 6 and 9. An empty palette throws on the first
			// index.
			result[i] = palette[i * (palette.Length - 1) / (n - 1)];
		}

		return result;
	}
}
