using System.Globalization;
using System.Numerics;

namespace Dravario.Runtime.Colors;

/// <summary>
/// Represents a LAB (CIELAB) color format.
/// </summary>
public readonly struct LabColorF
{
	/// <summary>
	/// Lightness component (0-100).
	/// </summary>
	public readonly double L;

	/// <summary>
	/// Green-red component (-128 to 127).
	/// </summary>
	public readonly double A;

	/// <summary>
	/// Blue-yellow component (-128 to 127).
	/// </summary>
	public readonly double B;

	/// <summary>
	/// Initializes a new instance of the <see cref="LabColorF"/> struct.
	/// Values are automatically clipped to their valid ranges.
	/// </summary>
	/// <param name="l">Lightness (0-100).</param>
	/// <param name="a">Green-red component (-128 to 127).</param>
	/// <param name="b">Blue-yellow component (-128 to 127).</param>
	public LabColorF(double l, double a, double b)
	{
		// Out-of-range input is clamped, never rejected, so LAB values built from extreme XYZ
		// saturate at these limits.
		L = Math.Max(0, Math.Min(l, 100));
		A = Math.Max(-128, Math.Min(a, 127));
		B = Math.Max(-128, Math.Min(b, 127));
	}

	/// <summary>
	/// Converts this LAB color to XYZ format.
	/// </summary>
	/// <param name="whitePoint">The white point to use for conversion (D65 or D50).</param>
	/// <returns>An XYZ color equivalent to this LAB color.</returns>
	public XyzColorF ToXYZ(WhitePoint whitePoint = WhitePoint.D65)
	{
		// This is the inverse of the LAB pivot. Above 6/29 it cubes; below, a linear piece meets
		// the cube exactly at 6/29, where both give (6/29)^3.
		Func<double, double> fInv = (t) =>
		{
			var f = 6.0 / 29.0;
			return t > f ? t * t * t : 3.0 * f * f * (t - 4.0 / 29.0);
		};

		// L = 100 gives fy = 1 and L = 0 gives fy = 16/116, the pivot value of zero.
		var fy = (L + 16.0) / 116.0;
		var fx = A / 500.0 + fy;
		var fz = fy - B / 200.0;

		var xr = fInv(fx);
		var yr = fInv(fy);
		var zr = fInv(fz);

		// White points with perfect luminance (Y=1)
		if (whitePoint == WhitePoint.D65)
		{
			// Multiplying by the white point's tristimulus values turns relative values back into
			// absolute XYZ. Any white point other than D65 or D50 leaves them unscaled.
			xr *= 0.95047;
			yr *= 1.00000;
			zr *= 1.08883;
		}
		else if (whitePoint == WhitePoint.D50)
		{
			xr *= 0.96420289;
			yr *= 1.00000;
			zr *= 0.8249054;
		}

		return new XyzColorF(xr, yr, zr);
	}

	/// <summary>
	/// Converts this LAB color to RGB format using the specified white point.
	/// </summary>
	/// <param name="whitePoint">The white point to use for conversion.</param>
	/// <returns>An RGB color equivalent to this LAB color.</returns>
	public RgbColorF ToRGB(WhitePoint whitePoint = WhitePoint.D65)
	{
		// Both steps use the same white point, so the round trip through XYZ stays consistent.
		return ToXYZ(whitePoint).ToRGB(whitePoint);
	}

	/// <summary>
	/// Calculates the CIE76 color distance between this and another color.
	/// </summary>
	/// <param name="other">The other color to measure distance from.</param>
	/// <param name="wL">Lightness weight.</param>
	/// <param name="wA">Green-red weight.</param>
	/// <param name="wB">Blue-yellow weight.</param>
	/// <returns>The color distance.</returns>
	public double DistanceToCIE76(LabColorF other, double wL = 1, double wA = 1, double wB = 1)
	{
		var dL = this.L - other.L;
		var da = this.A - other.A;
		var db = this.B - other.B;

		// Each weight multiplies a squared difference. For example, dL = 3, da = 4, db = 0 with
		// unit weights gives 5, and wL = 4 raises the L term to 36, giving about 7.2.
		return Math.Sqrt((dL * dL * wL) + (da * da * wA) + (db * db * wB));
	}

	/// <summary>
	/// Calculates the color distance between this and another color using specified weights.
	/// </summary>
	/// <param name="other">The other color to measure distance from.</param>
	/// <param name="weights">Tuple of (lightness, green-red, blue-yellow) weights.</param>
	/// <returns>The color distance.</returns>
	public double DistanceTo(LabColorF other, (double, double, double) weights)
	{
		return DistanceToCIE76(other, weights.Item1, weights.Item2, weights.Item3);
	}

	/// <summary>
	/// Calculates the CIEDE2000 color distance between this and another color.
	/// </summary>
	/// <param name="other">The other color to measure distance from.</param>
	/// <param name="kL">Lightness weight factor.</param>
	/// <param name="kC">Chroma weight factor.</param>
	/// <param name="kH">Hue weight factor.</param>
	/// <returns>The perceptually-defined color distance.</returns>
	public double DistanceToCIEDE2000(LabColorF other, double kL = 1, double kC = 1, double kH = 1)
	{
		// https://en.wikipedia.org/wiki/Color_difference
		double L1 = this.L, a1 = this.A, b1 = this.B;
		// These are the chromas before the a-axis stretch, and only their mean feeds G.
		var stdC = Math.Sqrt(b1 * b1 + a1 * a1);
		double L2 = other.L, a2 = other.A, b2 = other.B;
		var stdC2 = Math.Sqrt(b2 * b2 + a2 * a2);
		var meanC = (stdC + stdC2) / 2.0;
		// G is near 0.5 for near-neutral colors and falls toward 0 as the mean chroma grows well
		// past 25.
		var G = 0.5 * (1 - Math.Sqrt(Math.Pow(meanC, 7) / (Math.Pow(meanC, 7) + Math.Pow(25, 7))));
		var ps1 = (1 + G) * a1;
		var ps2 = (1 + G) * a2;
		var C1d = Math.Sqrt(ps2 * ps2 + b2 * b2);
		var C0d = Math.Sqrt(ps1 * ps1 + b1 * b1);
		var prodC = C1d * C0d;
		// A zero product means at least one color has no chroma. Its hue is then meaningless, so
		// the hue terms are special-cased below.
		var zeroC = prodC == 0;
		var h1d = Math.Atan2(b1, ps1);

		// Atan2 returns (-pi, pi], so this shifts the hue into [0, 2pi).
		if (h1d < 0)
		{
			h1d = h1d + 2 * Math.PI;
		}

		// When a' and b' are both zero the hue is undefined and is fixed at 0.
		if ((Math.Abs(ps1) + Math.Abs(b1)) == 0)
		{
			h1d = 0;
		}

		var h2d = Math.Atan2(b2, ps2);

		if (h2d < 0)
		{
			h2d = h2d + 2 * Math.PI;
		}

		if ((Math.Abs(ps2) + Math.Abs(b2)) == 0)
		{
			h2d = 0;
		}

		var dLd = L2 - L1;
		var dCd = C1d - C0d;
		var dhd = h2d - h1d;

		// The difference is wrapped to the shorter arc. For example, 10 and 350 degrees give 20
		// degrees, not -340.
		if (dhd > Math.PI)
		{
			dhd -= 2 * Math.PI;
		}

		if (dhd < -Math.PI)
		{
			dhd += 2 * Math.PI;
		}

		if (zeroC)
		{
			dhd = 0;
		}

		// The hue difference is scaled by the geometric mean of the two chromas, so it vanishes
		// when either chroma is zero.
		var dHd = 2 * Math.Sqrt(prodC) * Math.Sin((dhd) / 2.0);
		//Finally calculate functions
		var Ldp = (L2 + L1) / 2.0;
		var Cdp = (C0d + C1d) / 2.0;
		var hdp = (h1d + h2d) / 2.0;

		// when |h'1-h'2| > 180, shift the mean hue by 180
		hdp -= ((Math.Abs(h1d - h2d) > Math.PI) ? 1.0 : 0.0) * Math.PI;

		// The 180-degree shift above can leave the mean hue negative, so it is wrapped back into
		// [0, 2pi).
		if (hdp < 0)
		{
			hdp = hdp + 2 * Math.PI;
		}

		if (zeroC)
		{
			// With one chroma zero that color's hue is 0, so the sum equals the other color's hue.
			hdp = h2d + h1d;
		}

		var Ldpsq = (Ldp - 50) * (Ldp - 50);
		// This weighting grows as lightness moves away from 50, making lightness changes count
		// less there.
		var Sl = 1 + 0.015 * Ldpsq / Math.Sqrt(20 + Ldpsq);
		var Sc = 1 + 0.045 * Cdp;
		var tps = 1 - 0.17 * Math.Cos(hdp - 30 * Math.PI / 180.0) + 0.24 * Math.Cos(2 * hdp) +
			0.32 * Math.Cos(3 * hdp + 6 * Math.PI / 180.0) - 0.2 * Math.Cos(4 * hdp - 63 * Math.PI / 180);
		var Sh = 1 + 0.015 * Cdp * tps;
		// d0 peaks at 30 degrees when the mean hue is 275 degrees and fades within about 25
		// degrees of it.
		var d0 = 30 * Math.PI / 180.0 * Math.Exp(-Math.Pow((180 / Math.PI * hdp - 275.0) / 25.0, 2.0));
		var c7 = Math.Pow(Cdp, 7.0);
		var RC = 2.0 * Math.Sqrt(c7 / (c7 + Math.Pow(25, 7)));
		// The rotation term couples chroma and hue differences, and it matters mainly near the
		// blue hues picked out by d0.
		var RT = -Math.Sin(2 * d0) * RC;
		var dL_ = kL * Sl;
		var dC_ = kC * Sc;
		var dH_ = kH * Sh;

		return Math.Sqrt((dLd / dL_) * (dLd / dL_) + (dCd / dC_) * (dCd / dC_) + (dHd / dH_) * (dHd / dH_) +
		  RT * (dCd / dC_) * (dHd / dH_));
	}

	/// <summary>
	/// Calculates the CIEDE2000 color distance using factor tuple.
	/// </summary>
	/// <param name="other">The other color.</param>
	/// <param name="factors">Tuple of (kL, kC, kH) factors.</param>
	/// <returns>The color distance.</returns>
	public double DistanceToCIEDE2000(LabColorF other, (double, double, double) factors)
	{
		return DistanceToCIEDE2000(other, factors.Item1, factors.Item2, factors.Item3);
	}

	/// <summary>
	/// Static method to calculate distance between two colors.
	/// </summary>
	/// <param name="c1">Reference color.</param>
	/// <param name="c2">Comparison color.</param>
	/// <param name="weightsOrFactors">Weights/factors tuple.</param>
	/// <param name="simple">Whether to use simple CIE76 (true) or perceptually-based CIEDE2000 (false).</param>
	/// <returns>The color distance.</returns>
	public static double Distance(LabColorF c1, LabColorF c2, (double, double, double) weightsOrFactors, bool simple = true)
	{
		// In the simple form the tuple acts as axis weights. Otherwise it is read as kL, kC, kH.
		return simple
			? c1.DistanceToCIE76(c2, weightsOrFactors.Item1, weightsOrFactors.Item2, weightsOrFactors.Item3)
			: c1.DistanceToCIEDE2000(c2, weightsOrFactors.Item1, weightsOrFactors.Item2, weightsOrFactors.Item3);
	}

	/// <summary>
	/// Static method to calculate distance between two colors using individual weight parameters.
	/// </summary>
	/// <param name="c1">Reference color.</param>
	/// <param name="c2">Comparison color.</param>
	/// <param name="wL">Lightness weight.</param>
	/// <param name="wA">Green-red weight.</param>
	/// <param name="wB">Blue-yellow weight.</param>
	/// <param name="simple">Whether to use simple CIE76 or perceptually-based CIEDE2000.</param>
	/// <returns>The color distance.</returns>
	public static double Distance(LabColorF c1, LabColorF c2, double wL, double wA, double wB, bool simple = true)
	{
		return Distance(c1, c2, (wL, wA, wB), simple);
	}

	/// <summary>
	/// Returns a string representation of this color.
	/// </summary>
	/// <returns>String in format "LAB(L, A, B)".</returns>
	public override string ToString()
	{
		return string.Create(CultureInfo.InvariantCulture, $"LAB({L:0.#}, {A:0.#}, {B:0.#})");
	}
}
