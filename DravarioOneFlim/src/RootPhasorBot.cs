/*
 * Computes one calibrated phasor for the pooled root decay, using the same sums, background share
 * and calibration as each pixel of the phasor map. RunBot publishes null unless all four required
 * inputs are present and the root and frame decays have equal lengths. For returns null when the
 * root holds no photons in the moments' channel window.
 */
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Gauss;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// The calibrated phasor of the pooled root decay, computed the same way as a pixel's phasor.
/// </summary>
public sealed class RootPhasorBot : Bot
{
    public readonly Input<PooledDecay> Root;
    public readonly Input<PooledDecay> Decay;
    public readonly Input<PhasorMoments> Moments;
    public readonly Input<PhasorCalibration> Calibration;
    public readonly Input<ResultRow> Row;
    public readonly Output<RootPhasor> Phasor;

    public RootPhasorBot()
    {
        Root        = AddInput<PooledDecay>("root");
        Decay       = AddInput<PooledDecay>("decay");
        Moments     = AddInput<PhasorMoments>("moments");
        Calibration = AddInput<PhasorCalibration>("calibration");
        Row         = AddInput<ResultRow>("row");
        Phasor      = AddOutput<RootPhasor>("phasor");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        PooledDecay? root     = Root.Value;
        PooledDecay? decay    = Decay.Value;
        PhasorMoments? m      = Moments.Value;
        PhasorCalibration? cal = Calibration.Value;

        Phasor.Set(root is not null && decay is not null && m is not null && cal is not null
            && root.Photons.Length == decay.Photons.Length
            ? For(root, decay, m, cal, Row.Value?.Name ?? "the frame")
            : null);

        return Task.CompletedTask;
    }

    public static RootPhasor? For(PooledDecay root, PooledDecay decay, PhasorMoments m, PhasorCalibration cal, string name)
    {
        int harmonic  = m.Harmonic;
        int channels  = m.Channels;

        var counts = new double[channels];
        double total = 0, framePhotons = 0;

        // Both decays are read over the channels the moments cover, from m.From to m.From +
        // channels - 1; the frame decay's total only sizes the background share.
        for (int c = 0; c < channels; c++)
        {
            counts[c] = root.Photons[m.From + c];
            total    += counts[c];
            framePhotons += decay.Photons[m.From + c];
        }

        // Written as !(total > 0) so a NaN total also returns null.
        if (!(total > 0)) return null;

        // The same operator as a pixel's Sums row: Σ M(c)·E^(n·k·c), n = 1..harmonic.
        var h = new double[2 * 2 * harmonic];
        Sorted2DPhasors.Sum(counts, m.From, m.Step, 2 * harmonic, h);

        // Only the last harmonic's two sums feed the phasor: for harmonic 2, first1 = 2 and first2
        // = 6 index into h's 8 values.
        int first1 = 2 * (harmonic - 1);
        int first2 = 2 * (2 * harmonic - 1);
        // The per-pixel background share scaled to this decay: its fraction total/framePhotons of the
        // pooled photons carries the same fraction of the frame's floor.
        double share = framePhotons > 0 ? cal.Floor * channels * total / framePhotons : 0.0;

        // With a floor of 0.5, 256 channels and a root holding a quarter of the frame's photons,
        // share = 0.5·256·0.25 = 32; the flat term and calibration factor are the last harmonic's,
        // as for a pixel's fundamental.
        Phasor p = Dravario.Gauss.Phasor.FromSums(total,
                new System.Numerics.Complex(h[first1], h[first1 + 1]),
                new System.Numerics.Complex(h[first2], h[first2 + 1]),
                share, cal.Flat[harmonic - 1])
            .Calibrate(cal.Factors[harmonic - 1]);

        // Lifetimes use the harmonic's own angular frequency, the harmonic number times the base
        // omega.
        double omega = harmonic * m.Omega;
        return new RootPhasor(name, p,
            p.PhaseLifetime(omega), p.PhaseLifetimeError(omega),
            p.ModulationLifetime(omega), p.ModulationLifetimeError(omega),
            total);
    }
}
