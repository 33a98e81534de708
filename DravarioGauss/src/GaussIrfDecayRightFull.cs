/*
 * Evaluates m1 and m2 on the erfc branch together with the first partial derivatives of m1 with
 * respect to mu, sigma and tau, with the same formulas and order as the erfcx-branch
 * first-derivative struct. Because exp1 here holds the decay exponential, the Gaussian density
 * needs a second exponential, exp2.
 */
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

internal readonly struct GaussIrfDecayRightFull
{
  private readonly double x1;
  private readonly double x2;
  private readonly double x3;
  private readonly double x4;
  private readonly double x5;
  private readonly double x6;
  private readonly double x7;
  private readonly double x8;
  private readonly double x9;
  private readonly double x10;
  private readonly double x11;
  private readonly double x12;
  private readonly double x13;
  private readonly double x14;

  public GaussIrfDecayRightFull(double mu, double sigma, double tau)
  {
    x1 = -mu;
    x2 = -0.7071067811865476 / sigma;
    x3 = -1 / tau;
    var sigmaSquare = sigma * sigma;
    x4 = 0.5 * sigmaSquare / (tau * tau);
    x5 = -1 / sigma;
    x6 = sigma / tau;
    x7 = 0.7071067811865476 / sigma;
    x8 = -0.5 / tau;
    // x9 = −1/2σ² feeds only exp2; x13 = −σ/τ and x14 = −σ/τ² are the factors of the tau
    // derivative.
    x9 = -0.5 / sigmaSquare;
    x10 = -0.5 * sigma / tau;
    x11 = 1 / tau;
    x12 = 1 / sigma;
    var drvSigma = -1 * sigma;
    x13 = drvSigma / tau;
    x14 = drvSigma / (tau*tau);
  }

  public void Eval(Span<double> result, double t)
  {
    var tmuSigma = t + x1;
    var erfcTmuSigma = MathX.Erfc(tmuSigma * x2);
    var erfS1 = 0.5 * erfcTmuSigma;
    var exp1 = Math.Exp(tmuSigma * x3 + x4);
    var tmurtau = tmuSigma * x5 + x6;
    var expErfc = MathX.Erfc(0.7071067811865476 * tmurtau) * exp1;
    var m1 = -0.5 * expErfc + erfS1;
    var erfTMu = MathX.Erfc(tmuSigma * x7);
    var erfPart12 =  0.5 * erfTMu;
    var erf2 = 0.5 * expErfc;
    var m2 = erfPart12 + erf2;

    // ∂m1/∂μ = −E/2τ with E = expErfc: the density terms from the normal CDF and from E cancel,
    // leaving only the decay term.
    var dbycm1 = expErfc * x8;
    var exp2 = Math.Exp(tmuSigma * tmuSigma * x9);
    var gauss = 0.3989422804014327 * exp2;
    var dxdCm1 = expErfc * x10;
    // ∂m1/∂σ = (density − σE/2τ)/τ.
    var ddbycm1 = (gauss + dxdCm1) * x11;
    var m41cm1 = tmuSigma * x12 + x13;
    var m41 = erf2 * m41cm1;
    // ∂m1/∂τ = −σ/τ²·(density + E·m41cm1/2), where m41cm1 = (t−μ)/σ − σ/τ.
    var devcm1 = (gauss + m41) * x14;

    result[0] = m1;
    result[1] = m2;
    result[2] = dbycm1;
    result[3] = ddbycm1;
    result[4] = devcm1;
  }
}
