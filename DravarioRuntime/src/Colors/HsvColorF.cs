using System.Globalization;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Represents an HSV (Hue, Saturation, Value) color format.
/// </summary>
public readonly struct HsvColorF
{
	/// <summary>
	/// Hue component (0-360 degrees).
	/// </summary>
	public readonly double Hue;

	/// <summary>
	/// Saturation component (0-1).
	/// </summary>
	public readonly double Saturation;

	/// <summary>
	/// Value component (0-1).
	/// </summary>
	public readonly double Value;

	/// <summary>
	/// Initializes a new instance of the <see cref="HsvColorF"/> struct.
	/// Values are automatically clipped to their valid ranges.
	/// </summary>
	/// <param name="hue">Hue value (0-360).</param>
	/// <param name="saturation">Saturation value (0-1).</param>
	/// <param name="value">Value/brightness (0-1).</param>
	public HsvColorF(double hue, double saturation, double value)
	{
		// Clamping never wraps the hue: 370 becomes 360 and -10 becomes 0, not 10 and 350.
		Hue = Math.Max(0, Math.Min(hue, 360));
		Saturation = Math.Max(0, Math.Min(saturation, 1));
		Value = Math.Max(0, Math.Min(value, 1));
	}

	/// <summary>
	/// Converts this HSV color to RGB format.
	/// </summary>
	/// <returns>An RGB color equivalent to this HSV color.</returns>
	public RgbColorF ToRGB()
	{
		// With zero saturation the hue has no effect, so every channel takes Value and the result
		// is a grey.
		if (Saturation == 0)
		{
			return new RgbColorF(Value, Value, Value);
		}

		// Splits the hue circle into six 60-degree sectors, and f is the position inside one. For
		// example, 150 degrees gives sector 2 with f = 0.5.
		var hueSection = Hue / 60.0;
		var i = (int)Math.Floor(hueSection);
		var f = hueSection - i;
		var p = Value * (1 - Saturation);
		var q = Value * (1 - Saturation * f);
		var t = Value * (1 - Saturation * (1 - f));

		// In each of sectors 0 to 5 one channel sits at Value. Hue 360 is sector 6, which wraps
		// to sector 0 (red).
		return (i % 6) switch
		{
			0 => new RgbColorF(Value, t, p),
			1 => new RgbColorF(q, Value, p),
			2 => new RgbColorF(p, Value, t),
			3 => new RgbColorF(p, q, Value),
			4 => new RgbColorF(t, p, Value),
			_ => new RgbColorF(Value, p, q),
		};
	}

	/// <summary>
	/// Returns a string representation of this color.
	/// </summary>
	/// <returns>String in format "HSV(h, s, v)".</returns>
	public override string ToString()
	{
		// The invariant culture keeps a period as the decimal separator whatever the thread
		// culture is.
		return string.Create(CultureInfo.InvariantCulture, $"HSV({Hue:0.#}, {Saturation:0.###}, {Value:0.###})");
	}
}
