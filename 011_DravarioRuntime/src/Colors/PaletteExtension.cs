using System.Numerics;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Extension methods for applying palettes and colors to data arrays.
/// </summary>
public static class PaletteExtension
{
	/// <summary>
	/// Applies tone mapping and palette lookup to each element, writing the resulting colors
	/// directly into the output span.
	/// </summary>
	/// <typeparam name="T">The numeric element type of the data.</typeparam>
	/// <typeparam name="C">The color type of the palette and output.</typeparam>
	/// <param name="data">Source data values.</param>
	/// <param name="tone">Tone curve used to map values to palette indices.</param>
	/// <param name="palette">Color palette to sample from.</param>
	/// <param name="image">Destination span; must be the same length as <paramref name="data"/>.</param>
	public static void ApplyTone<T, C>(this ReadOnlySpan<T> data, ToneCurve tone, ReadOnlySpan<C> palette, Span<C> image)
		where T : INumber<T>
	{
		// The lengths must match because each data element writes exactly one output element.
		if (data.Length != image.Length)
		{
			throw new ArgumentException("data and image must have the same length");
		}

		if (palette.IsEmpty)
		{
			throw new ArgumentException("palette is empty");
		}

		// The curve constants are computed once here rather than once per element.
		var curve = tone.Prepare();
		int n = data.Length, t = palette.Length;

		for (int i = 0; i < n; i++)
		{
			// Truncating conversion lets any numeric type be used without throwing on overflow.
			double v = double.CreateTruncating(data[i]);
			// A NaN value gets default(C) instead of a palette entry, so gaps in the data stay
			// distinguishable.
			image[i] = double.IsNaN(v) ? default! : palette[ToneCurve.PaletteIndex(curve.Fraction(v), t)];
		}
	}
}
