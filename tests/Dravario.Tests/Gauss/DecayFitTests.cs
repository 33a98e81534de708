/*
 * Tests the decay and response fits on synthetic data. Each test builds a model curve from known
 * parameters, draws Poisson counts from it with a fixed seed, fits the counts, and uses Draw.Near
 * to require each recovered value within four reported standard errors of the value the data was
 * made with. The cases cover a two-lifetime tail fit with a free and a held background, fits
 * convolved with a Gaussian-shaped response or with a measured one, fits that also find the
 * response, starting from a tail fit's result, and the response fit on its own.
 */
using Dravario.Gauss;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;
using Xunit;

namespace Dravario.Tests.Gauss;

public class DecayFitTests
{
    [Fact]
    public void TailFitRecoversTwoLifetimesAmplitudesAndBackground()
    {
        // The parameters run background 3, amplitudes 8000 and 12000, then lifetimes 6 and 40, as
        // the checks below read them through truth[1 + k] and truth[3 + k].
        double[] truth = [3, 8000, 12000, 6, 40];
        var decay = new double[300];
        ExpTailFit.Model(truth, decay);
        // The decay counts use seed 1, and the 40-channel background sample of mean 3 uses seed 2,
        // so the two are separate draws.
        var counts = Draw.Poisson(decay, 1);
        var background = Draw.Poisson(Enumerable.Repeat(3.0, 40).ToArray(), 2);

        // Both starting lifetimes, 4 and 30, lie inside their box of 0.5 to 500.
        var fit = ExpTailFit.Fit(background, counts, [4, 30], new Bounds([0.5, 0.5], [500, 500]));

        Assert.Equal(Termination.Converged, fit.Termination);
        Draw.Near(3, fit.Background, fit.BackgroundError, "background");
        for (int k = 0; k < 2; k++)
        {
            Draw.Near(truth[1 + k], fit.Amplitude(k), fit.AmplitudeError(k), $"amplitude {k}");
            Draw.Near(truth[3 + k], fit.Lifetime(k), fit.LifetimeError(k), $"lifetime {k}");
        }
        // The expected 0.4 is 8000 / (8000 + 12000), the first component's share of the amplitude.
        Draw.Near(0.4, fit.Fraction(0), fit.FractionError(0), "fraction");

        // A background held by its box is a fixed offset: given back as it was, with no error.
        var held = new ExpTailFit().Run(background, counts, [4, 30], new Bounds([0.5, 0.5], [500, 500]), null, default,
            new Bounds([3], [3]));
        Assert.Equal(3, held.Background);
        Assert.Equal(0, held.BackgroundError);
        // With the background fixed at its true value, the long lifetime still has to come out
        // within four errors of 40.
        Draw.Near(40, held.Lifetime(1), held.LifetimeError(1), "lifetime with a held background");
    }

    [Fact]
    public void GaussIrfDecayFitRecoversLifetimeShiftAndAmplitude()
    {
        // The response is centred on channel 40 with width 2.5 and tail 0.8, in the mu, sigma, tau
        // order that GaussIrfFitRecoversAResponse reads back.
        var irf = new GaussIrf([40, 2.5, 0.8]);
        // The parameters run background 2, amplitude 60000, shift 1.5, lifetime 25, as the checks
        // below read them.
        double[] truth = [2, 60000, 1.5, 25];
        var model = new double[256];
        GaussIrfDecayFit.Model(irf, truth, model);
        var counts = Draw.Poisson(model, 3);

        // One lifetime, started at 15 inside a box of 1 to 200.
        var fit = GaussIrfDecayFit.Fit(counts, irf, [15], new Bounds([1], [200]));

        Assert.Equal(Termination.Converged, fit.Termination);
        Draw.Near(25, fit.Lifetime(0), fit.LifetimeError(0), "lifetime");
        Draw.Near(1.5, fit.Shift, fit.ShiftError, "shift");
        Draw.Near(60000, fit.Amplitude(0), fit.AmplitudeError(0), "amplitude");
        Draw.Near(2, fit.Background, fit.BackgroundError, "background");
        // Binned, the same decay gives the same lifetime within its error.
        var binned = GaussIrfDecayFit.Fit(counts, irf, [15], new Bounds([1], [200]), bins: new DoublingBins(256, 16, 60));
        Draw.Near(25, binned.Lifetime(0), binned.LifetimeError(0), "binned lifetime");
    }

    [Fact]
    public void FitIrfFindsTheLifetimeWithTheResponseUnknown()
    {
        var irf = new GaussIrf([40, 2.5, 0.8]);
        // The same layout as above, with no shift, amplitude 80000 and lifetime 25.
        double[] truth = [2, 80000, 0, 25];
        var model = new double[256];
        GaussIrfDecayFit.Model(irf, truth, model);
        var counts = Draw.Poisson(model, 4);
        // The tail's own fit seeds the response.
        int tailStart = 60;
        // The first 20 channels, ahead of the response peak at 40, sample the background, and the
        // tail is fitted from channel 60 on.
        var tail = ExpTailFit.Fit(counts.AsSpan(0, 20), counts.AsSpan(tailStart), [20], new Bounds([1], [200]));
        // The seed is ordered background, amplitude, lifetime, all taken from the tail fit.
        double[] seed = [tail.Background, tail.Amplitude(0), tail.Lifetime(0)];

        var passes = new List<int>();
        // The callback records each pass it is given, so the test can require that at least one
        // pass was seeded.
        var fit = GaussIrfDecayFit.FitIrf(counts, seed, tailStart, new Bounds([1], [200]), pieces: 2,
            seeded: (pass, _) => passes.Add(pass));

        // Only an outright failure is refused here, but the lifetime must still land within four
        // errors of 25.
        Assert.NotEqual(Termination.Failure, fit.Termination);
        Assert.NotEmpty(passes);
        Draw.Near(25, fit.Lifetime(0), fit.LifetimeError(0), "lifetime");
    }

    [Fact]
    public void FitIrfFreesAResponseSeededFromANoisyPeak()
    {
        // Fine channels and few counts: nothing can be read off, the single-peak seed sits on a
        // noise spike, and its narrow box must not hold the response there.
        var irf = new GaussIrf([240, 30, 1]);
        // A lifetime of 800 channels and 15000 counts spread over 3800 channels leaves few counts
        // in each.
        double[] truth = [0.5, 15000, 0, 800];
        var model = new double[3800];
        GaussIrfDecayFit.Model(irf, truth, model);
        var counts = Draw.Poisson(model, 1);
        // The background comes from the first 100 channels, the tail from channel 400 on, and the
        // lifetime starts at 500 inside a box of 10 to 5000.
        var tail = ExpTailFit.Fit(counts.AsSpan(0, 100), counts.AsSpan(400), [500], new Bounds([10], [5000]));

        var fit = GaussIrfDecayFit.FitIrf(counts, [tail.Background, tail.Amplitude(0), tail.Lifetime(0)], 400,
            new Bounds([10], [5000]), pieces: 3, tails: 33);

        Draw.Near(800, fit.Lifetime(0), fit.LifetimeError(0), "lifetime");
        // The fitted centre must lie within 30 channels of the true 240, which is one response
        // width.
        Assert.InRange(fit.Irf.Mu(0), 210, 270);
    }

    [Fact]
    public void MeasuredIrfFitRecoversLifetimeAndShift()
    {
        var response = new double[200];
        // A Gaussian centred at 50 with width 3 and amplitude 1 serves as the measured response.
        GaussianFit.Model(50, 3, 1, response);
        var irf = new MeasuredIrf(response);
        // The checks below read amplitude 50000, shift 2 and lifetime 18 from this vector.
        double[] truth = [1, 50000, 2.0, 0, 18];
        var model = new double[200];
        MeasuredIrfDecayFit.Model(irf, truth, model);
        var counts = Draw.Poisson(model, 5);

        // One lifetime, started at 10 inside a box of 1 to 100.
        var fit = new MeasuredIrfDecayFit().Run(counts, irf, [10], new Bounds([1], [100]), shift: 0.5,
            cancellationToken: default, betaBounds: new Bounds([0], [100]));

        Assert.Equal(Termination.Converged, fit.Termination);
        Draw.Near(18, fit.Lifetime(0), fit.LifetimeError(0), "lifetime");
        Draw.Near(2, fit.Shift, fit.ShiftError, "shift");
        Draw.Near(50000, fit.Amplitude(0), fit.AmplitudeError(0), "amplitude");
    }

    [Fact]
    public void GaussIrfFitRecoversAResponse()
    {
        var irf = new GaussIrf([60, 3, 2]);
        var model = new double[160];
        GaussIrfFit.Model(irf, 4, 40000, model);
        var counts = Draw.Poisson(model, 6);

        // The starting point is estimated from the counts themselves, not taken from the true
        // response.
        var fit = GaussIrfFit.Fit(counts, GaussIrfFit.Guess(counts, 1));

        Assert.Equal(Termination.Converged, fit.Termination);
        Draw.Near(60, fit.Irf.Mu(0), fit.MuError(0), "mu");
        Draw.Near(3, fit.Irf.Sigma(0), fit.SigmaError(0), "sigma");
        Draw.Near(2, fit.Irf.Tau(0), fit.TauError(0), "tau");
        Draw.Near(40000, fit.Amplitude, fit.AmplitudeError, "amplitude");
    }

    [Fact]
    public void GaussianFitRecoversMuAndSigmaByEveryStepMethod()
    {
        var model = new double[100];
        GaussianFit.Model(42.3, 6.5, 20000, model);
        var counts = Draw.Poisson(model, 7);
        // The same counts are fitted once with each of the three step methods, and each fit has to
        // converge near the truth.
        foreach (var method in new[] { LeastSquaresMethod.NormalEquations, LeastSquaresMethod.Qr, LeastSquaresMethod.Svd })
        {
            // The with expression copies the default options and changes only the step method.
            var fit = GaussianFit.Fit(counts, options: LevenbergMarquardtOptions.Default with { StepMethod = method });
            Assert.Equal(Termination.Converged, fit.Termination);
            Draw.Near(42.3, fit.Mu, fit.MuError, $"mu by {method}");
            Draw.Near(6.5, fit.Sigma, fit.SigmaError, $"sigma by {method}");
        }
    }
}
