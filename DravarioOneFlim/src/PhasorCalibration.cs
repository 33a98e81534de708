using System.Numerics;

namespace Dravario.One.Flim;

/// <summary>
/// The instrument's calibration on the harmonic grid: the measured factors, a floor, the flat fallback
/// factors, and where the calibration came from.
/// </summary>
public sealed record PhasorCalibration(Complex[] Factors, double Floor, Complex[] Flat, string Source);
