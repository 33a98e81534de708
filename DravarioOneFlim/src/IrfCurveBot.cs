using Dravario.Forky;
using Dravario.Gauss;

namespace Dravario.One.Flim;

/// <summary>
/// The instrument response of a row's fit, drawn over the channels of its fitting window and
/// scaled to the peak photon count there.
/// </summary>
public sealed class IrfCurveBot : Bot
{
    /// <summary>
    /// The decay the row's window selects the photons from.
    /// </summary>
    public readonly Input<PooledDecay?> Decay;

    /// <summary>
    /// The fitting model; a parametric response is taken from it, a measured one from the
    /// scene's measured IRF.
    /// </summary>
    public readonly Input<FlimModel?> Model;

    /// <summary>
    /// The fit; its shift positions the profile when it is current and of the model's kind.
    /// </summary>
    public readonly Input<ResultRow?> Row;

    /// <summary>
    /// The scene's measured IRF, used by a measured IRF model.
    /// </summary>
    public readonly Input<ResponseDecay?> Response;

    /// <summary>
    /// The fitted-dt range of the window, in nanoseconds; null when there is none.
    /// </summary>
    public readonly Input<DtRange?> DtRange;

    /// <summary>
    /// The curve, one value per decay channel: NaN outside the window.
    /// Null when the decay, the model, or a response its kind requires is missing, or when the
    /// profile has no positive peak to scale by.
    /// </summary>
    public readonly Output<double[]?> Curve;

    public IrfCurveBot()
    {
        Decay    = AddInput <PooledDecay?> ("decay");
        Model    = AddInput <FlimModel?  > ("model");
        Row      = AddInput <ResultRow?  > ("row");
        Response = AddInput <ResponseDecay?> ("response");
        DtRange  = AddInput<DtRange?>("dt range");
        Curve    = AddOutput<double[]?>   ("curve");
    }

    /// <inheritdoc />
    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Curve.Set(Draw());
        return Task.CompletedTask;
    }

    double[]? Draw()
    {
        PooledDecay? decay = Decay.Value;
        FlimModel?   model = Model.Value;
        if (decay is not { Photons.Length: > 0 } || model is not { Kind: not ModelKind.Tail })
        {
            return null;
        }

        // Channel width in nanoseconds, so that a fitted shift in ns divides into channels; a 50
        // ps channel gives 0.05, and a 0.2 ns shift becomes 4 channels.
        double channel        = decay.ChannelPicoseconds / 1000.0;
        (int start, int stop) = GaussIrfFitter.Window(decay, model, DtRange.Value);
        // An empty or reversed window has nothing to draw or to take a peak from.
        if (stop - start < 1)
        {
            return null;
        }

        // The fitted shift, in nanoseconds, converted to decay channels.
        FlimResult? result = Row.Value is { Stale: false }
            ? Row.Value.Result
            : null;

        // The shift applies only to a current fit of the same model kind with a finite shift;
        // otherwise the profile is drawn unshifted.
        double shift = result is not null && result.Model.Kind == model.Kind && double.IsFinite(result.Shift)
            ? result.Shift / channel
            : 0.0;

        double[] curve = new double[decay.Photons.Length];
        // Channels outside the window stay NaN; only the window span is filled below.
        curve.AsSpan().Fill(double.NaN);
        Span<double> window = curve.AsSpan(start, stop - start);

        switch (model.Kind)
        {
            case ModelKind.GaussIrf when model.Irf is { } gauss:
                // The response centred at the fitted time zero, clipped by the window.
                GaussIrfFit.Model(GaussIrfFitter.Irf(gauss, channel, start, shift),
                    0, 1, window);
                break;

            case ModelKind.MeasuredIrf:
                // The measured response must cover the same channels as the decay; otherwise there
                // is no curve.
                if (Response.Value is not { } response || response.Decay.Photons.Length != decay.Photons.Length)
                {
                    return null;
                }

                // The response by linear interpolation at the fitted lag, zero beyond its
                // measured support.
                double[] profile = MeasuredIrfFitter.Counts(
                    response.Decay, (start, stop), model.ResponseFloor ?? response.Floor);

                double Count(int index) => index < 0 || index >= profile.Length
                    ? 0.0
                    : profile[index];

                for (int i = 0; i < profile.Length; i++)
                {
                    // A positive shift moves the profile later: with shift 1.25, i = 5 reads at
                    // 3.75, giving 0.25 × profile[3] + 0.75 × profile[4].
                    double at    = i - shift;
                    // Math.Floor rather than a cast, so that a negative position rounds down and
                    // the fraction stays in [0, 1).
                    int    index = (int)Math.Floor(at);
                    double frac  = at - index;

                    window[i] = (1.0 - frac) * Count(index) + frac * Count(index + 1);
                }

                break;

            default:
                return null;
        }

        // The profile is scaled so that its peak meets the peak photon count in the window.
        double max  = 0.0;
        double peak = 0.0;

        foreach (double v in window)
        {
            max = Math.Max(max, v);
        }

        for (int i = start; i < stop; i++)
        {
            peak = Math.Max(peak, decay.Photons[i]);
        }

        // The negated test also rejects a NaN maximum, not just a zero one.
        if (!(max > 0.0))
        {
            return null;
        }

        for (int i = start; i < stop; i++)
        {
            // Only window channels are scaled, so the NaN outside the window is never touched.
            curve[i] *= peak / max;
        }

        return curve;
    }
}
