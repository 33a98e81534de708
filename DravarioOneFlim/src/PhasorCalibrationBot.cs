using System;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Gauss;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// The selection's instrument response in the same phasor space, or none.
public sealed class PhasorCalibrationBot : Bot
{
    /// The pooled decay—its channel width, time zero and background.
    public readonly Input<PooledDecay> Decay;
    /// The fit model—its kind, its IRF, its reference lifetime and response floor.
    public readonly Input<FlimModel> Model;
    /// <summary>
    /// Its fit is used only when not stale, it has components, and its model kind matches.
    /// </summary>
    public readonly Input<ResultRow> Row;
    /// The measured response's decay, for a measured IRF.
    public readonly Input<ResponseDecay> Response;
    /// <summary>
    /// Supplies the floor window from which the background is taken when the row gives none.
    /// </summary>
    public readonly Input<DtRange> DtRange;
    /// Supplies the harmonic count, the channel span, the step, and the angular frequency.
    public readonly Input<PhasorMoments> Moments;
    /// <summary>
    /// Null when an input is missing, or under the conditions named on the calculation.
    /// </summary>
    public readonly Output<PhasorCalibration> Calibration;
    public PhasorCalibrationBot()
    {
        Decay = AddInput<PooledDecay>("decay");
        Model = AddInput<FlimModel>("model");
        Row = AddInput<ResultRow>("row");
        Response = AddInput<ResponseDecay>("response");
        DtRange = AddInput<DtRange>("dt range");
        Moments = AddInput<PhasorMoments>("moments");
        Calibration = AddOutput<PhasorCalibration>("calibration");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        var moments = Moments.Value;
        var decay = Decay.Value;
        var model = Model.Value;
        Calibration.Set(moments == null || decay == null || model == null
            ? null : For(decay, model, Row.Value, Response.Value, DtRange.Value, moments));
        return Task.CompletedTask;
    }

    /// The response's phasors per harmonic, the background, the flat window's phasors and the words naming the response. Null for a Gauss model without IRF or a response that does not match the decay.
    public static PhasorCalibration? For(PooledDecay decay, FlimModel model, ResultRow? row, ResponseDecay? response,
        DtRange? dtRange, PhasorMoments m)
    {
        var channelNs = decay.ChannelPicoseconds / 1000.0;
        var h2 = 2 * m.Harmonic;
        // A stale fit, an empty fit or one from another model kind lends neither shift, reference
        // nor background.
        var fresh = row is { Stale: false, Result: { Components: { Count: > 0 } } result } && result.Model.Kind == model.Kind
            ? result : null;
        // A uniform decay over the sweep's channels gives the phasors of the window alone.
        var flat = new double[m.Channels];
        Array.Fill(flat, 1.0);
        var window = Phasors(flat, m, h2);
        Complex[] factors;
        string word;
        if (model.Kind == ModelKind.Tail)
        {
            var zero = Phasor.TimeZero(decay.Photons);
            // Harmonics count from one, so the n-th phasor turns by n times the time-zero channel
            // times the step.
            factors = Enumerable.Range(1, h2)
                .Select(n => Phasor.Calibration(Complex.FromPolarCoordinates(1, n * zero * m.Step), 1))
                .ToArray();
            word = $"time zero at {zero * channelNs:0.###} ns, the steepest rise";
        }
        else if (model.Kind == ModelKind.GaussIrf)
        {
            if (model.Irf is not { } irf) return null;
            var shift = fresh?.Shift ?? 0;
            var counts = new double[m.Channels];
            // The IRF is placed from the sweep's first channel, with the shift converted from
            // nanoseconds to channels.
            GaussIrfFit.Model(GaussIrfFitter.Irf(irf, channelNs, m.From, shift / channelNs), 0, 1, counts);
            factors = Phasors(counts, m, h2).Select(p => Phasor.Calibration(p, 1)).ToArray();
            word = $"the Gauss IRF from {irf.Root}, {Word(shift)}";
        }
        else
        {
            // A response of another channel count cannot be matched channel by channel, so there
            // is no calibration.
            if (response is null || response.Decay.Photons.Length != decay.Photons.Length) return null;
            // The response floor of the model takes precedence over that of the response.
            var counts = MeasuredIrfFitter.Counts(response.Decay, (m.From, m.From + m.Channels), model.ResponseFloor ?? response.Floor);
            var reference = fresh?.ReferenceLifetime ?? model.Reference;
            var shift = fresh?.Shift ?? 0;
            factors = Phasors(counts, m, h2).Select((p, i) =>
            {
                // The index starts at zero, so the first entry is harmonic one.
                var omega = (i + 1) * m.Omega;
                // The factor 1 − iωτ_ref is the inverse of a single exponential's phasor, removing
                // the reference lifetime; the rotation by ω·shift applies the fitted shift.
                return Phasor.Calibration(p * new Complex(1, -omega * reference) * Complex.FromPolarCoordinates(1, omega * shift), 1);
            }).ToArray();
            word = $"{response.Name}, τ_ref {1000 * reference:0.#} ps, {Word(shift)}";
        }
        var background = fresh is { } found && double.IsFinite(found.Background)
            ? found.Background : FloorMean(decay, dtRange);
        // A negative background is clamped to zero.
        return new PhasorCalibration(factors, Math.Max(0, background), window, word);

        string Word(double shift) =>
            fresh != null ? $"its shift of {1000 * shift:0.##} ps" : "no shift";
    }

    /// The mean count over the range's floor window. 0 when there is no floor or no channel.
    private static double FloorMean(PooledDecay decay, DtRange? dtRange)
    {
        if (dtRange?.Floor is not { } range) return 0;
        var channelNs = decay.ChannelPicoseconds / 1000.0;
        var (from, to) = TailFitter.Channels(range, channelNs, 0, decay.Photons.Length);
        if (to <= from) return 0;
        double sum = 0;
        for (var i = from; i < to; i++) sum += decay.Photons[i];
        return sum / (to - from);
    }

    /// The per-harmonic sums of the counts by the sweep's own helper and step, normalised by the total.
    private static Complex[] Phasors(double[] counts, PhasorMoments m, int h2)
    {
        // Each harmonic takes a real and an imaginary slot, so twice the harmonic count.
        var sums = new double[2 * h2];
        Sorted2DPhasors.Sum(counts, m.From, m.Step, h2, sums);
        double total = counts.Sum();
        // A zero total gives non-finite phasors.
        return Enumerable.Range(0, h2).Select(k => new Complex(sums[2 * k], sums[2 * k + 1]) / total).ToArray();
    }
}
