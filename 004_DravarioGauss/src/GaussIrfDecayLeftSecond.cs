using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// This extends GaussIrfDecayLeftFull with second-order terms in the outputs 5..7. The outputs 0..4
/// match it exactly.
/// </summary>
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
    double muSigmaReciprocal = -mu;
    double muSigmaReciprocalDoubled = -0.7071067811865476 / sigma;
    var sigmaSquare = sigma * sigma;
    double exponentSquareReciprocal = -0.5 / sigmaSquare;
    double exponentReciprocal = -1 / sigma;
    double sigmaTauRatio = sigma / tau;
    double expErfcReciprocal = 0.7071067811865476 / sigma;
    double expTau2 = -0.5 / tau;
    double expDrv = -0.5 * sigma / tau;
    double drvPart21 = 1 / tau;
    var drv11 = 1 / sigma;
    var drvSigma = -1 * sigma;
    var drv12 = drvSigma / tau;
    var drvSigma12 = (tau*tau);
    var drv12o = drvSigma / drvSigma12;
    var drv12Dv2 = 0.5 / drvSigma12;
    var drv12DvTau = drvSigma12 * tau;
    var drv13o = drvSigma / drv12DvTau;
    var drv2 = -1 * sigmaSquare;
    var drv22 = drvSigma12 * drvSigma12;
    var drv22DevTau = drv2 / drv22;
    var drvTau2 = 1 / (tau*tau);
    var drv23o = (2 * sigma) / drv12DvTau;

    x1 = muSigmaReciprocal;
    x2 = muSigmaReciprocalDoubled;
    x3 = exponentSquareReciprocal;
    x4 = exponentReciprocal;
    x5 = sigmaTauRatio;
    x6 = expErfcReciprocal;
    x7 = expTau2;
    x8 = expDrv;
    x9 = drvPart21;
    x10 = drv11;
    x11 = drv12;
    x12 = drv12o;
    x13 = drv12Dv2;
    x14 = drv13o;
    x15 = drv22DevTau;
    x16 = drvTau2;
    x17 = drv23o;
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
    // d0 is shared by the outputs 4, 5, 6 and 7. Changing it changes all four.
    var d0 = gauss + m4tau;
    var devcm1 = d0 * x12;

    var dbycm2 = expErfc * x13;
    var dtau = d0 * x14;
    var dbytau = dbycm2 + dtau;

    var r1 = -0.3989422804014327 * exp1;
    var r2 = expErfc * x5;
    // This uses the Gaussian with its sign flipped. Its sign differs from that of gauss in
    // ddbycm1.
    var r3 = (r1 + r2) * x16;
    var r4 = d0 * x15;
    var dsigmaM2 = r3 + r4;

    var r5 = d0 * x17;
    var r6 = gauss * m41cm1;
    var r7 = m41cm1 * m41cm1;
    // The 1 + m41cm1² factor comes from differentiating m41cm1 twice.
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
