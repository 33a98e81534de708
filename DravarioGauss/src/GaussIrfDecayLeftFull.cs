/*
 * Evaluates m1 and m2 as the erfcx-branch pair does, and adds the first partial derivatives of m1
 * with respect to mu, sigma and tau; those of m2 = 1 − m1 are their negatives. One Gaussian
 * exponential, exp1, serves both the erfcx product and the density term.
 */
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

internal readonly struct GaussIrfDecayLeftFull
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

  public GaussIrfDecayLeftFull(double mu, double sigma, double tau)
  {
    x1 = -mu;
    x2 = -0.7071067811865476 / sigma;
    var sigmaSquare = sigma * sigma;
    x3 = -0.5 / sigmaSquare;
    x4 = -1 / sigma;
    x5 = sigma / tau;
    x6 = 0.7071067811865476 / sigma;
    x7 = -0.5 / tau;
    x8 = -0.5 * sigma / tau;
    x9 = 1 / tau;
    x10 = 1 / sigma;
    var drvSigma = -1 * sigma;
    x11 = drvSigma / tau;
    var drvSigma12 = (tau*tau);
    x12 = drvSigma / drvSigma12;
  }

  public void Eval(Span<double> result, double t)
  {
    var tmu = t + x1;
    var mtmu1 = MathX.Erfc(tmu * x2);
    double erf1 = 0.5 * mtmu1;
    var exp1 = Math.Exp(tmu * tmu * x3);
    double tmurtau = tmu * x4 + x5;
    double expErfc = MathX.Erfcx(0.7071067811865476 * tmurtau) * exp1;
    var m1 = -0.5 * expErfc + erf1;
    var mtmu2 = MathX.Erfc(tmu * x6);
    var erfTmue2 = 0.5 * mtmu2;
    var erf2 = 0.5 * expErfc;
    var erfc2 = erf2;
    var m2 = erfTmue2 + erfc2;

    var dbycm1 = expErfc * x7;
    // The standard normal density at (t−μ)/σ, with 0.3989422804014327 = 1/√(2π), reusing exp1.
    var gauss = 0.3989422804014327 * exp1;
    var m31 = expErfc * x8;
    var ddbycm1 = (gauss + m31) * x9;
    // (t−μ)/σ − σ/τ, the erfcx argument before its 1/√2 scaling, negated.
    var m41cm1 = tmu * x10 + x11;
    var m41 = erf2 * m41cm1;
    var devcm1 = (gauss + m41) * x12;

    result[0] = m1;
    result[1] = m2;
    // With E = expErfc: ∂m1/∂μ = −E/2τ, ∂m1/∂σ = (gauss − σE/2τ)/τ and ∂m1/∂τ = −σ/τ²·(gauss +
    // E·m41cm1/2); result must hold at least five values.
    result[2] = dbycm1;
    result[3] = ddbycm1;
    result[4] = devcm1;
  }
}
