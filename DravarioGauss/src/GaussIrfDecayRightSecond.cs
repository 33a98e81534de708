/*
 * Extends the erfc-branch first-derivative evaluation with the second partial derivatives of m1
 * over mu and tau, over sigma and tau, and twice over tau, in result[5..7]. m42, the bracket in
 * ∂m1/∂τ = −σ·m42/τ², feeds all three, and exp2 supplies the Gaussian density because exp1 is the
 * decay exponential.
 */
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

internal readonly struct GaussIrfDecayRightSecond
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
  private readonly double x18;
  private readonly double x19;

  public GaussIrfDecayRightSecond(double mu, double sigma, double tau)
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
    x9 = -0.5 / sigmaSquare;
    x10 = -0.5 * sigma / tau;
    x11 = 1 / tau;
    x12 = 1 / sigma;
    var drvSigma = -1 * sigma;
    x13 = drvSigma / tau;
    x14 = drvSigma / (tau*tau);
    // x15 = 1/2τ², x16 = −σ/τ³, x17 = −σ²/τ⁴, x18 = 1/τ² and x19 = 2σ/τ³; x17 multiplies both
    // m312r2 and m318.
    x15 = 0.5 / (tau*tau);
    var tau2tau = tau*tau * tau;
    x16 = drvSigma / tau2tau;
    var sigmaSquareNeg = -1 * sigmaSquare;
    var tau2sq = (tau*tau) * (tau*tau);
    x17 = sigmaSquareNeg / tau2sq;
    x18 = 1 / (tau*tau);
    x19 = (2 * sigma) / tau2tau;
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

    var dbycm1 = expErfc * x8;
    var exp2 = Math.Exp(tmuSigma * tmuSigma * x9);
    var gauss = 0.3989422804014327 * exp2;
    var dxdCm1 = expErfc * x10;
    var ddbycm1 = (gauss + dxdCm1) * x11;
    var m41cm1 = tmuSigma * x12 + x13;
    var m41 = erf2 * m41cm1;
    var m42 = gauss + m41;
    var devcm1 = m42 * x14;

    // ∂²m1/∂μ∂τ = E/2τ² − σ·m42/τ³ with E = expErfc, from differentiating −E/2τ with ∂E/∂τ =
    // 2σ·m42/τ².
    var m311 = expErfc * x15;
    var m312 = m42 * x16;
    var m31r = m311 + m312;

    // ∂²m1/∂σ∂τ = (σE/τ − density)/τ² − σ²·m42/τ⁴, using x6 = σ/τ from the constructor.
    var devb = -0.3989422804014327 * exp2;
    var m31r1 = expErfc * x6;
    var m312r1 = (devb + m31r1) * x18;
    var m312r2 = m42 * x17;
    var m312r = m312r1 + m312r2;

    // ∂²m1/∂τ² = 2σ·m42/τ³ − σ²/τ⁴·(density·w + E(1 + w²)/2) with w = m41cm1, since ∂m42/∂τ =
    // σ(m42·w + E/2)/τ².
    var m313 = m42 * x19;
    var m314 = gauss * m41cm1;
    var m315 = m41cm1 * m41cm1;
    var m316 = 1 + m315;
    var m317 = erf2 * m316;
    var m318 = (m314 + m317) * x17;
    var m31r2 = m313 + m318;

    // result must hold at least eight values.
    result[0] = m1;
    result[1] = m2;
    result[2] = dbycm1;
    result[3] = ddbycm1;
    result[4] = devcm1;
    result[5] = m31r;
    result[6] = m312r;
    result[7] = m31r2;
  }
}
