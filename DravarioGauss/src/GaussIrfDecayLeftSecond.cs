/*
 * Extends the erfcx-branch first-derivative evaluation with three second partial derivatives of
 * m1: over mu and tau, over sigma and tau, and twice over tau, in result[5..7]. result[0..4]
 * repeat the first-derivative values, and d0, the bracket in ∂m1/∂τ = −σ·d0/τ², feeds each new
 * term.
 */
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

internal readonly struct GaussIrfDecayLeftSecond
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
  private readonly double x15;
  private readonly double x16;
  private readonly double x17;

  public GaussIrfDecayLeftSecond(double mu, double sigma, double tau)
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
    // x13 = 1/2τ², x14 = −σ/τ³, x15 = −σ²/τ⁴, x16 = 1/τ² and x17 = 2σ/τ³ are the τ-power factors
    // the second derivatives need.
    x13 = 0.5 / drvSigma12;
    var drv12DvTau = drvSigma12 * tau;
    x14 = drvSigma / drv12DvTau;
    var drv2 = -1 * sigmaSquare;
    var drv22 = drvSigma12 * drvSigma12;
    x15 = drv2 / drv22;
    x16 = 1 / (tau*tau);
    x17 = (2 * sigma) / drv12DvTau;
  }

  public void Eval(Span<double> result, double t)
  {

    var tmu = t + x1;
    var mtmu1 = MathX.Erfc(tmu * x2);
    var erf1 = 0.5 * mtmu1;
    var exp1 = Math.Exp(tmu * tmu * x3);
    var tmurtau = tmu * x4 + x5;
    var expErfc = MathX.Erfcx(0.7071067811865476 * tmurtau) * exp1;
    var m1 = -0.5 * expErfc + erf1;
    var mtmu2 = MathX.Erfc(tmu * x6);
    var erfTmue2 = 0.5 * mtmu2;
    var erf2 = 0.5 * expErfc;
    var erfc2 = erf2;
    var m2 = erfTmue2 + erfc2;

    var dbycm1 = expErfc * x7;
    var gauss = 0.3989422804014327 * exp1;
    var dsigmaM1 = expErfc * x8;
    var ddbycm1 = (gauss + dsigmaM1) * x9;
    var m41cm1 = tmu * x10 + x11;
    var m4tau = erf2 * m41cm1;
    var d0 = gauss + m4tau;
    var devcm1 = d0 * x12;

    // ∂²m1/∂μ∂τ: differentiating −E/2τ, E = expErfc, gives E/2τ² − (1/2τ)·∂E/∂τ, and ∂E/∂τ =
    // 2σ·d0/τ².
    var dbycm2 = expErfc * x13;
    var dtau = d0 * x14;
    var dbytau = dbycm2 + dtau;

    // ∂²m1/∂σ∂τ = (σE/τ − gauss)/τ² − σ²·d0/τ⁴; gauss itself has no τ in it.
    var r1 = -0.3989422804014327 * exp1;
    var r2 = expErfc * x5;
    var r3 = (r1 + r2) * x16;
    var r4 = d0 * x15;
    var dsigmaM2 = r3 + r4;

    // ∂²m1/∂τ²: with w = m41cm1, ∂d0/∂τ = σ(d0·w + E/2)/τ², so the product rule gives 2σ·d0/τ³ −
    // σ²/τ⁴·(gauss·w + E(1 + w²)/2).
    var r5 = d0 * x17;
    var r6 = gauss * m41cm1;
    var r7 = m41cm1 * m41cm1;
    var r8 = 1 + r7;
    var r9 = erf2 * r8;
    var r10 = (r6 + r9) * x15;
    var dtau2 = r5 + r10;

    result[0] = m1;
    result[1] = m2;
    result[2] = dbycm1;
    result[3] = ddbycm1;
    result[4] = devcm1;
    result[5] = dbytau;
    result[6] = dsigmaM2;
    result[7] = dtau2;
  }
}
