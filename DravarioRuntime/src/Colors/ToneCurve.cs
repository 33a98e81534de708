namespace Dravario.Runtime.Colors;

/// <summary>
/// Describes mapping datavalues inside range [From..To] into colors
/// </summary>
/// <param name="From">Left edge of data range</param>
/// <param name="To">Right edge of data range</param>
/// <param name="Log">Map data to color index using logarithmic scale</param>
/// <param name="Gamma">Apply gamma correction</param>
public readonly record struct ToneCurve(double From, double To, bool Log = false, double Gamma = 1)
{
	/// <summary>
	/// Maps <paramref name="value"/> into the <c>[0..1]</c> fraction range according
	/// to <see cref="From"/>, <see cref="To"/>, <see cref="Log"/> and <see cref="Gamma"/>.
	/// </summary>
	public double Fraction(double value) => Prepare().Fraction(value);

	/// <summary>
	/// Converts a <c>[0..1]</c> <paramref name="fraction"/> into a palette index in
	/// <c>[0, <paramref name="length"/> - 1]</c>, clamping to the valid range.
	/// </summary>
	/// <param name="fraction">Position along the palette, in <c>[0..1]</c>.</param>
	/// <param name="length">Number of entries in the palette.</param>
	/// <returns>The palette index.</returns>
	public static int PaletteIndex(double fraction, int length)
		=> Math.Clamp((int)(fraction * length), 0, length - 1);

	/// <summary>
	/// Precomputes the per-curve constants that are otherwise re-derived (via
	/// transcendental functions) on every <see cref="Fraction"/> call. Hoist this
	/// outside a per-pixel loop.
	/// </summary>
	internal Prepared Prepare()
	{
		// Log mode ignores Gamma. Inputs below 0 are floored to 0, so log(1 + x) is never below 0.
		if (Log)
		{
			var logFrom = Math.Log(Math.Max(1.0, From + 1.0));
			// The range is floored at 1e-9 so that From >= To cannot cause a division by zero.
			return new(true, logFrom, Math.Max(1e-9, Math.Log(Math.Max(1.0, To + 1.0)) - logFrom), 1.0);
		}
		// A non-positive Gamma falls back to 1, which is linear.
		return new(false, From, Math.Max(1e-9, To - From), Gamma > 0 ? Gamma : 1.0);
	}

	internal readonly record struct Prepared(bool Log, double From, double Range, double Gamma)
	{
		/// <summary>
		/// Maps <paramref name="value"/> into the <c>[0..1]</c> fraction range according
		/// to the parameters it was prepared with.
		/// </summary>
		public double Fraction(double value)
		{
			if (Log)
			{
				// For example, From = 0, To = 99 and value 9 give log 10 / log 100 = 0.5.
				return Math.Clamp((Math.Log(1.0 + Math.Max(0.0, value)) - From) / Range, 0.0, 1.0);
			}
			// For example, From = 10, To = 20 and value 15 give 0.5, and Gamma = 2 turns that into
			// 0.25.
			var f = Math.Clamp((value - From) / Range, 0.0, 1.0);
			return Gamma != 1.0 ? Math.Pow(f, Gamma) : f;
		}
	}
}
