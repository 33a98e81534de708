/*
 * Evaluates at a time t the same pair m1 and m2 as the erfcx-branch struct, for one IRF piece of
 * centre mu and breadth sigma and a lifetime tau, but forms the exponential exp(σ²/2τ² − (t−μ)/τ)
 * and the erfc factor separately and multiplies them.
 */
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// The per-curve constants of a Gaussian step and its exponentially modified counterpart on the <c>erfc</c> branch,
/// evaluated at a time <c>t</c>.
/// </summary>
internal readonly struct GaussIrfDecayRight
{
  private readonly double x1;
  private readonly double x2;
  private readonly double x3;
  private readonly double x4;
  private readonly double x5;
  private readonly double x6;
  private readonly double x7;

  public GaussIrfDecayRight(double mu, double sigma, double tau)
  {
    x1 = -mu;
    x2 = -0.7071067811865476 / sigma;
    x3 = -1 / tau;
    var sigmaSquare = sigma * sigma;
    x4 = 0.5 * sigmaSquare / (tau * tau);
    x5 = -1 / sigma;
    x6 = sigma / tau;
    x7 = 0.7071067811865476 / sigma;
  }

  public void Eval(Span<double> result, double t)
  {

    var tMuSigma = t + x1;
    var erfcTMuSigma = MathX.Erfc(tMuSigma * x2);
    double erfRealPart = 0.5 * erfcTMuSigma;
    // x4 = σ²/2τ², so the exponent is −(t−μ)/τ + σ²/2τ²; the erfc argument below is (σ/τ −
    // (t−μ)/σ)/√2.
    var exp = Math.Exp(tMuSigma * x3 + x4);
    double argument = tMuSigma * x5 + x6;
    var expErfc = MathX.Erfc(0.7071067811865476 * argument) * exp;
    var m1 = -0.5 * expErfc + erfRealPart;
    var erfcTMu = MathX.Erfc(tMuSigma * x7);
    double erfPart12 =  0.5 * erfcTMu;
    double erf2 = 0.5 * expErfc;
    // m2 = 1 − m1 algebraically, taken from erfc of the opposite sign rather than by subtraction.
    var m2 = erfPart12 + erf2;

    result[0] = m1;
    result[1] = m2;
  }
}
