using System;

namespace Dravario.Gauss;

/// <summary>Validates a loss parameter.</summary>
internal static class LossParameter {
	/// <summary>The smallest normal double; the floor of an <see cref="ILoss"/>'s weight.</summary>
	public const double Floor = 2.2250738585072014e-308;

	/// <summary>
	/// The negated test also rejects NaN.
	/// </summary>
	public static double Positive(double a)
		=> a > 0 ? a : throw new ArgumentOutOfRangeException(nameof(a), a, "must be positive");
}

/// <inheritdoc cref="ILoss" />
/// <remarks>Convex and robust against outliers.</remarks>
/// <remarks>The Huber (1964) loss of parameter <paramref name="a" />.</remarks>
public sealed class HuberLoss(double a) : ILoss {
	/// <summary>
	/// The loss acts on the squared residual s. Here _b = a², the square at which the quadratic
	/// part hands over to the linear part.
	/// </summary>
	private readonly double _a = LossParameter.Positive(a), _b = a * a;

	public (double Value, double Weight, double Curvature) Evaluate(double s) {
		if (s > _b) {
			double r = Math.Sqrt(s);
			// The weight is the loss's derivative by s, floored so that it never reaches zero. For
			// example, with a = 1 and s = 4, the weight is 1/2.
			double weight = Math.Max(LossParameter.Floor, _a / r);
			// The value 2a√s − a² meets s at s = a² with equal slope, so the loss is continuous
			// and once differentiable.
			return (2 * _a * r - _b, weight, -weight / (2 * s));
		}
		return (s, 1, 0);
	}
}

/// <inheritdoc cref="ILoss" />
/// <remarks>Smooth (pseudo-Huber, Charbonnier).</remarks>
/// <remarks>The soft-l1 loss of parameter <paramref name="a" />.</remarks>
public sealed class SoftL1Loss(double a) : ILoss {
	/// <summary>
	/// _b = a² and _c = 1/a². For example, with a = 2 and s = 12, root = 2, the value is 8 and the
	/// weight is 1/2.
	/// </summary>
	private readonly double _b = LossParameter.Positive(a) * a, _c = 1 / (a * a);

	public (double Value, double Weight, double Curvature) Evaluate(double s) {
		double one = 1 + s * _c, root = Math.Sqrt(one);
		double weight = Math.Max(LossParameter.Floor, 1 / root);
		return (2 * _b * (root - 1), weight, -(_c * weight) / (2 * one));
	}
}

/// <inheritdoc cref="ILoss" />
/// <remarks>Approaches reject, but never fully.</remarks>
/// <remarks>The Cauchy loss of parameter <paramref name="a" />.</remarks>
public sealed class CauchyLoss(double a) : ILoss {
	private readonly double _b = LossParameter.Positive(a) * a, _c = 1 / (a * a);

	public (double Value, double Weight, double Curvature) Evaluate(double s) {
		double one = 1 + s * _c;
		double inverse = 1 / one;
		// Floor is applied to the weight only. The curvature is the second derivative of the loss
		// by s.
		return (_b * Math.Log(one), Math.Max(LossParameter.Floor, inverse), -_c * (inverse * inverse));
	}
}

/// <inheritdoc cref="ILoss" />
/// <remarks>Saturates but never rejects.</remarks>
/// <remarks>The arctan loss of parameter <paramref name="a" />.</remarks>
public sealed class ArctanLoss(double a) : ILoss {
	private readonly double _a = LossParameter.Positive(a), _b = 1 / (a * a);

	public (double Value, double Weight, double Curvature) Evaluate(double s) {
		// This weight uses s² over a², not s. The value a·atan(s/a) has derivative 1/(1 + s²/a²),
		// so the loss grows at most to aπ/2.
		double one = 1 + s * s * _b;
		double inverse = 1 / one;
		return (_a * Math.Atan2(s, _a), Math.Max(LossParameter.Floor, inverse), -2 * s * _b * (inverse * inverse));
	}
}

/// <inheritdoc cref="ILoss" />
/// <remarks>Rejects every outlier beyond <paramref name="a" />.</remarks>
/// <remarks>The Tukey loss of parameter <paramref name="a" />.</remarks>
public sealed class TukeyLoss(double a) : ILoss {
	private readonly double _a2 = LossParameter.Positive(a) * a;

	public (double Value, double Weight, double Curvature) Evaluate(double s) {
		// At and below a², the weight (1 − s/a²)² falls smoothly to 0 at s = a². Above it, the
		// loss is the constant a²/3 and the weight is exactly zero.
		if (s <= _a2) {
			double k = 1 - s / _a2;
			double k2 = k * k;
			return (_a2 / 3 * (1 - k2 * k), k2, -2 / _a2 * k);
		}
		return (_a2 / 3, 0, 0);
	}
}
