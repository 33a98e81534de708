using System.Globalization;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Represents an RGB (Red, Green, Blue) color format.
/// </summary>
public readonly struct RgbColorF
{
	/// <summary>Gets the red component (0-1).</summary>
	public readonly double Red;

	/// <summary>Gets the green component (0-1).</summary>
	public readonly double Green;

	/// <summary>Gets the blue component (0-1).</summary>
	public readonly double Blue;

	/// <summary>
	/// Initializes a new instance of the <see cref="RgbColorF"/> struct.
	/// Values are automatically clipped to their valid ranges.
	/// </summary>
	/// <param name="red">Red component (0-1).</param>
	/// <param name="green">Green component (0-1).</param>
	/// <param name="blue">Blue component (0-1).</param>
	public RgbColorF(double red = 0, double green = 0, double blue = 0)
	{
		// Out-of-range channels are clamped, so conversions that overshoot the gamut land on its
		// edge.
		Red = Math.Max(0, Math.Min(red, 1));
		Green = Math.Max(0, Math.Min(green, 1));
		Blue = Math.Max(0, Math.Min(blue, 1));
	}

	/// <summary>
	/// Gets the red component.
	/// </summary>
	public double R => Red;

	/// <summary>
	/// Gets the green component.
	/// </summary>
	public double G => Green;

	/// <summary>
	/// Gets the blue component.
	/// </summary>
	public double B => Blue;

	/// <summary>
	/// Converts this RGB color to HSV format.
	/// </summary>
	/// <returns>An HSV color equivalent to this RGB color.</returns>
	public HsvColorF ToHSV()
	{
		var min = Math.Min(Red, Math.Min(Green, Blue));
		var max = Math.Max(Red, Math.Max(Green, Blue));
		var delta = max - min;

		double hue = 0;

		if (delta != 0)
		{
			// When two channels tie for the maximum, Red wins over Green and Green over Blue.
			if (max == Red)
			{
				// The remainder keeps the sign of its operand, so a negative hue can come out here
				// and is corrected below.
				hue = 60 * (((Green - Blue) / delta) % 6);
			}
			else if (max == Green)
			{
				hue = 60 * (((Blue - Red) / delta) + 2);
			}
			else if (max == Blue)
			{
				hue = 60 * (((Red - Green) / delta) + 4);
			}
		}

		if (hue < 0)
		{
			hue += 360;
		}

		// Black has max = 0, so saturation is defined as 0 to avoid dividing by zero.
		var saturation = max == 0 ? 0 : delta / max;
		var value = max;

		return new HsvColorF(hue, saturation, value);
	}

	/// <summary>
	/// Converts this RGB color to XYZ format.
	/// </summary>
	/// <param name="whitePoint">The white point to use for the conversion (D65 or D50).</param>
	/// <returns>An XYZ color equivalent to this RGB color.</returns>
	public XyzColorF ToXYZ(WhitePoint whitePoint = WhitePoint.D65)
	{
		// Convert sRGB to linear RGB
		Func<double, double> toLinear = (f) => f > 0.04045 ? Math.Pow((f + 0.055) / 1.055, 2.4) : f / 12.92;

		// Use linear RGB for conversion
		var r_linear = toLinear(Red);
		// This is the sRGB decode. Values at or below 0.04045 use the linear segment.
		var g_linear = toLinear(Green);
		var b_linear = toLinear(Blue);

		double x, y, z;

		// RGB to XYZ conversion using standard matrices
		if (whitePoint == WhitePoint.D65)
		{
			// Using D65 illuminant (complete matrix)
			x = 0.4124564 * r_linear + 0.3575761 * g_linear + 0.1804375 * b_linear;
			// The Y row sums to 1, so white (1, 1, 1) maps to Y = 1.
			y = 0.2126729 * r_linear + 0.7151522 * g_linear + 0.0721750 * b_linear;
			z = 0.0193339 * r_linear + 0.1191920 * g_linear + 0.9503041 * b_linear;
		}
		else if (whitePoint == WhitePoint.D50)
		{
			// Using D50 illuminant (complete matrix)
			x = 0.4360747 * r_linear + 0.3850649 * g_linear + 0.1430804 * b_linear;
			y = 0.2225045 * r_linear + 0.7168786 * g_linear + 0.0606169 * b_linear;
			z = 0.0139322 * r_linear + 0.0971045 * g_linear + 0.7141733 * b_linear;
		}
		else
		{
			// Matrix for other white points
			x = 0.4887180 * r_linear + 0.3106803 * g_linear + 0.2006017 * b_linear;
			y = 0.1762044 * r_linear + 0.8129847 * g_linear + 0.0108109 * b_linear;
			z = 0.0000000 * r_linear + 0.0102048 * g_linear + 0.9897952 * b_linear;
		}

		return new XyzColorF(x, y, z);
	}

	/// <summary>
	/// Converts this RGB color to LAB format.
	/// </summary>
	/// <param name="whitePoint">The white point to use for the conversion.</param>
	/// <returns>A LAB color equivalent to this RGB color.</returns>
	public LabColorF ToLAB(WhitePoint whitePoint = WhitePoint.D65)
	{
		// The same white point is used for both steps.
		return this.ToXYZ(whitePoint).ToLAB(whitePoint);
	}

	/// <summary>
	/// Converts this RGB color to ARGB format (byte values).
	/// </summary>
	/// <returns>An ARGB32 color equivalent to this RGB color.</returns>
	public ArgbColor ToArgb()
	{
		// Math.Round rounds halves to even. For example, 0.5 gives 127.5, which becomes 128.
		return new ArgbColor(
			(int)Math.Round(Red * 255),
			(int)Math.Round(Green * 255),
			(int)Math.Round(Blue * 255));
	}

	/// <summary>
	/// Returns a string representation of this color.
	/// </summary>
	/// <returns>String in format "RGB(r, g, b)".</returns>
	public override string ToString()
	{
		return string.Create(CultureInfo.InvariantCulture, $"RGB({Red:0.###}, {Green:0.###}, {Blue:0.###})");
	}

	/// <summary>
	/// Implicitly converts an <see cref="ArgbColor"/> to an <see cref="RgbColorF"/>.
	/// </summary>
	/// <param name="v">The ARGB color to convert.</param>
	/// <returns>An RGB color equivalent of the input ARGB color.</returns>
	public static implicit operator RgbColorF(ArgbColor v) => v.ToRgbColorF();
}
