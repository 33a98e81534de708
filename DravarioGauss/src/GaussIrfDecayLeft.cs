/*
 * Evaluates, at a time t, the pair m1 and m2 for one IRF piece of centre mu and breadth sigma and
 * a lifetime tau. The constructor folds every division into fields, so Eval only multiplies, adds
 * and calls the special functions; 0.7071067811865476 is 1/√2.
 */
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// The per-curve constants of a Gaussian step and its exponentially modified counterpart on the <c>erfcx</c> branch,
/// evaluated at a time <c>t</c>.
/// </summary>
internal readonly struct GaussIrfDecayLeft
{
  private readonly double x1;
  private readonly double x2;
  private readonly double x3;
  private readonly double x4;
  private readonly double x5;
  private readonly double x6;

  public GaussIrfDecayLeft(double mu, double sigma, double tau)
  {
    x1 = -mu;
    x2 = -0.7071067811865476 / sigma;
    var sigmaSquare = sigma * sigma;
    x3 = -0.5 / sigmaSquare;
    x4 = -1 / sigma;
    x5 = sigma / tau;
    x6 = 0.7071067811865476 / sigma;
  }

  public void Eval(Span<double> result, double t)
  {

    var tMuSigma = t + x1;
    var erfcTMuSigma = MathX.Erfc(tMuSigma * x2);
    double erfRealPart = 0.5 * erfcTMuSigma;
    var exp = Math.Exp(tMuSigma * tMuSigma * x3);
    double argument = tMuSigma * x4 + x5;
    // Since erfcx(z) = exp(z²)·erfc(z), this E equals exp(σ²/2τ² − (t−μ)/τ)·erfc(z), and the
    // exponential is never formed on its own.
    var expErfc = MathX.Erfcx(0.7071067811865476 * argument) * exp;
    var m1 = -0.5 * expErfc + erfRealPart;
    var erfcTMu = MathX.Erfc(tMuSigma * x6);
    double erfPart12 =  0.5 * erfcTMu;
    double erf2 = 0.5 * expErfc;
    // m2 equals 1 − m1 term by term, but built from erfc of the opposite sign it avoids the
    // cancellation of subtracting m1 from 1.
    var m2 = erfPart12 + erf2;

    result[0] = m1;
    result[1] = m2;
  }
}
