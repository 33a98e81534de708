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
	/// <summary>
	/// Applies a two-dimensional palette: <paramref name="hue"/>, taken linearly over
	/// <paramref name="from"/>..<paramref name="to"/>, picks the column of <paramref name="hueByLevel"/>,
	/// and each value, through the tone curve, picks the level (row) within it.
	/// </summary>
	/// <param name="hue">Per-element hue values; the same length as <paramref name="values"/>.</param>
	public static void ApplyTone<TL, T, C>(ReadOnlySpan<TL> hue, double from, double to, ReadOnlySpan<T> values,
		ToneCurve tone, ReadOnlySpan2D<C> hueByLevel, Span<C> image)
		where TL : INumber<TL>
		where T : INumber<T>
	{
		if (values.Length != image.Length || hue.Length != image.Length)
		{
			throw new ArgumentException("hue, values and image must have the same length");
		}

		if (hueByLevel.Rows == 0 || hueByLevel.Cols == 0)
		{
			throw new ArgumentException("palette is empty");
		}

		var curve = tone.Prepare();
		var hueCurve = new ToneCurve(from, to).Prepare();
		int n = values.Length, levels = hueByLevel.Rows, hues = hueByLevel.Cols;

		for (int i = 0; i < n; i++)
		{
			double v = double.CreateTruncating(values[i]), h = double.CreateTruncating(hue[i]);
			// As above, a NaN value or hue leaves default(C).
			image[i] = double.IsNaN(v) || double.IsNaN(h) ? default! : hueByLevel.UnsafeAt(
				ToneCurve.PaletteIndex(curve.Fraction(v), levels), ToneCurve.PaletteIndex(hueCurve.Fraction(h), hues));
		}
	}
}
