using System;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Gauss;

namespace Dravario.One.Flim;

/// <summary>
/// Universal-circle fit over the mapped cloud: a two-lifetime line through the first-harmonic
/// phasor cloud.
/// </summary>
public sealed class PhasorLineBot : Bot
{
    public readonly Input<PhasorMap> Map;
    public readonly Output<PhasorLine> Line;

    public PhasorLineBot()
    {
        Map  = AddInput<PhasorMap>("map");
        Line = AddOutput<PhasorLine>("line");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        PhasorMap? map = Map.Value;
        Line.Set(map is not null ? For(map, cancellationToken) : null);

        return Task.CompletedTask;
    }

    public static PhasorLine? For(PhasorMap map, CancellationToken ct = default)
    {
        // A line has two unknowns. Fewer points cannot determine it (and one point has no spread to
        // weight over at all).
        if (map.Cloud.Length < 3) return null;

        try
        {
            (double lifetime1, double lifetime2) = PhasorLineFit.Guess(map.Cloud, map.Omega);
            PhasorLineFitResult fit = PhasorLineFit.Fit(map.Cloud, map.Omega, lifetime1, lifetime2, null, ct);
            ct.ThrowIfCancellationRequested();

            return new PhasorLine(
                fit.Lifetime(0), fit.LifetimeError(0),
                fit.Lifetime(1), fit.LifetimeError(1),
                fit.ChiSquare, fit.Points, fit.Termination.ToString());
        }
        catch (ArgumentException ex)
        {
            // Degenerate geometry (coincident anchors) is a property of this frame's cloud, not a
            // failure of the action - report it as the line's text and drop the method's
            // parameter-name suffix.
            string text = ex.ParamName is {} name ? ex.Message.Replace($" (Parameter '{name}')", "") : ex.Message;
            return new PhasorLine(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, map.Cloud.Length, text);
        }
    }
}
