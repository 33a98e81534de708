using System.Globalization;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Represents an XYZ (CIE XYZ) color format.
/// </summary>
public readonly struct XyzColorF
{
	/// <summary>
	/// X component (0-2, typically scaled by white point).
	/// </summary>
	public readonly double X;

	/// <summary>
	/// Y component (0-2, typically scaled by white point).
	/// </summary>
	public readonly double Y;

	/// <summary>
	/// Z component (0-2, typically scaled by white point).
	/// </summary>
	public readonly double Z;

	/// <summary>
	/// Initializes a new instance of the <see cref="XyzColorF"/> struct.
	/// </summary>
	/// <param name="x">X component.</param>
	/// <param name="y">Y component.</param>
	/// <param name="z">Z component.</param>
	public XyzColorF(double x, double y, double z)
	{
		// Components are clamped to [0, 2], so negative matrix results become 0.
		X = Math.Max(0, Math.Min(x, 2));
		Y = Math.Max(0, Math.Min(y, 2));
		Z = Math.Max(0, Math.Min(z, 2));
	}

	/// <summary>
	/// Converts this XYZ color to RGB format.
	/// </summary>
	/// <param name="whitePoint">The white point to use for the conversion.</param>
	/// <returns>An RGB color equivalent to this XYZ color.</returns>
	public RgbColorF ToRGB(WhitePoint whitePoint = WhitePoint.D65)
	{
		// This is the sRGB encode, the inverse of the decode in RgbColorF. Negative results take
		// the linear branch and are then clamped to 0 by RgbColorF.
		Func<double, double> toSRGB = (f) =>
		   f > 0.0031308 ? 1.055 * Math.Pow(f, 1 / 2.4) - 0.055 : 12.92 * f;

		double r, g, b;

		if (whitePoint == WhitePoint.D65)
		{
			// This is the inverse of the D65 matrix in RgbColorF.ToXYZ.
			r = 3.2404542 * X - 1.5371385 * Y - 0.4985314 * Z;
			g = -0.9692660 * X + 1.8760108 * Y + 0.0415560 * Z;
			b = 0.0556434 * X - 0.2040259 * Y + 1.0572252 * Z;
		}
		else if (whitePoint == WhitePoint.D50)
		{
			r = 3.1338561 * X - 1.6168667 * Y - 0.4906146 * Z;
			g = -0.9787684 * X + 1.9161415 * Y + 0.0334540 * Z;
			b = 0.0719453 * X - 0.2289914 * Y + 1.4052427 * Z;
		}
		else
		{
			r = 2.3706743 * X - 0.9000405 * Y - 0.4706338 * Z;
			g = -0.5138850 * X + 1.4253036 * Y + 0.0885814 * Z;
			b = 0.0052982 * X - 0.0146949 * Y + 1.0093968 * Z;
		}

		// Apply sRGB gamma function
		return new RgbColorF(toSRGB(r), toSRGB(g), toSRGB(b));
	}

	/// <summary>
	/// Converts this XYZ color to LAB format using the specified white point.
	/// </summary>
	/// <param name="whitePoint">The white point to use for the conversion.</param>
	/// <returns>A LAB color equivalent to this XYZ color.</returns>
	public LabColorF ToLAB(WhitePoint whitePoint = WhitePoint.D65)
	{
		double xr, yr, zr;

		// Insert the white point values
		if (whitePoint == WhitePoint.D65)
		{
			// Dividing by the white point makes it map to (1, 1, 1), which then gives L = 100 and
			// a = b = 0.
			xr = X / 0.95047;
			yr = Y / 1.00000;
			zr = Z / 1.08883;
		}
		else if (whitePoint == WhitePoint.D50)
		{
			xr = X / 0.96420289;
			yr = Y / 1.00000;
			zr = Z / 0.8249054;
		}
		else
		{
			// Any other white point is treated as equal-energy, so no scaling is applied.
			xr = X / 1.00000;
			yr = Y / 1.00000;
			zr = Z / 1.00000;
		}

		var fx = LabPivot(xr);
		var fy = LabPivot(yr);
		var fz = LabPivot(zr);

		// With fy ranging from 16/116 to 1, L ranges from 0 to 100.
		var l = 116 * fy - 16;
		var a = 500 * (fx - fy);
		var b = 200 * (fy - fz);

		return new LabColorF(l, a, b);
	}

	/// <summary>
	/// Returns a string representation of this color.
	/// </summary>
	/// <returns>String in format "XYZ(x, y, z)".</returns>
	public override string ToString()
	{
		return string.Create(CultureInfo.InvariantCulture, $"XYZ({X:0.###}, {Y:0.###}, {Z:0.###})");
	}

	/// <summary>
	/// Internal helper function for XYZ to LAB conversion.
	/// </summary>
	/// <param name="t">Input value.</param>
	/// <returns>Converted value in LAB domain.</returns>
	internal static double LabPivot(double t)
	{
		var delta = 6.0 / 29.0;

		// The threshold is (6/29)^3, about 0.008856. Below it the cube root is replaced by a line
		// to avoid its infinite slope at 0.
		if (t > delta * delta * delta)
		{
			return Math.Pow(t, 1.0 / 3.0);
		}
		else
		{
			// At t = 0 this returns 4/29, which gives L = 0.
			return t / (3.0 * delta * delta) + 4.0 / 29.0;
		}
	}
}
