using Dravario.Gauss;

namespace Dravario.One.Flim;

public sealed class TailFitter
{
    // The rise is read at this fraction of the peak's height above the floor; a peak that
    // stands less than this many times above the floor is no rise.
    private const double Rise = 0.01, Stands = 10;
    private readonly ExpTailFit _fit = new();

    /// <summary>This assembly's and the solver's names and module versions, for a row's provenance:
    /// a rebuilt DLL of the same numbers is a different row, where the assembly name alone would not say.</summary>
    internal static readonly string Engine =
        $"{typeof(TailFitter).Assembly.GetName().Name} {typeof(TailFitter).Module.ModuleVersionId}, "
        + $"{typeof(ExpTailFit).Assembly.GetName().Name} {typeof(ExpTailFit).Module.ModuleVersionId}";

    /// <summary>The tail fit: the tail window, the background window, and one
    /// <see cref="ExpTailFit"/> evaluation. A guess the solver cannot take comes back as a result
    /// carrying the solver's message, not as a program error.</summary>
    public FlimResult Fit(
        PooledDecay decay,
        FlimModel model,
        long start,
        long stop,
        Guid? recording,
        DtRange? dtRange = null,
        CancellationToken ct = default)
    {
        // Channel width in nanoseconds. User windows and lifetimes arrive in nanoseconds and are
        // divided by this to reach the channel units the solver works in.
        var ns = decay.ChannelPicoseconds / 1000;
        var (tailFrom, tailTo) = Tail(decay, model, dtRange);
        var (backFrom, backTo) = Background(decay, model, tailFrom, dtRange);

        FlimResult result(double background, double error, IEnumerable<FitComponent> components, double deviance, string verdict) =>
            new(model.Effective(), start, stop, decay.ChannelPicoseconds, recording,
                new(backFrom * ns, backTo * ns), new(tailFrom * ns, tailTo * ns),
                background, error, new ValueList<FitComponent>(components), deviance, verdict, Engine);

        // With no lifetimes set on the model, one free lifetime is started from the median guess
        // over the tail window.
        var lifetimes = model.Lifetimes.Count > 0
            ? model.Lifetimes
            : new ValueList<LifetimeGuess>([Guess(decay, tailFrom, tailTo)]);
        var count = lifetimes.Count;
        var tauGuess = new double[count];
        var tauLo = new double[count];
        var tauHi = new double[count];
        for (var l = 0; l < count; l++)
        {
            var g = lifetimes[l];
            tauGuess[l] = g.Guess / ns;
            // A held lifetime gets a box of one point, so the solver cannot move it from its
            // guess.
            tauLo[l] = g.Held ? tauGuess[l] : g.Min / ns;
            tauHi[l] = g.Held ? tauGuess[l] : g.Max / ns;
        }
        var data = decay.Photons.AsSpan();
        ExpTailFitResult fit;
        try
        {
            fit = _fit.Run(
                data.Slice(backFrom, backTo - backFrom),
                data.Slice(tailFrom, tailTo - tailFrom),
                tauGuess,
                new(tauLo, tauHi),
                null,
                ct,
                BetaBox(model));
        }
        catch (ArgumentException error)
        {
            // The solver's own message, without the parameter suffix.
            var message = error.ParamName is { } param
                ? error.Message.Replace($" (Parameter '{param}')", string.Empty)
                : error.Message;
            // The result still carries the windows and provenance, with NaN fit values and the
            // solver's message as the verdict.
            return result(double.NaN, double.NaN, [], double.NaN, message);
        }
        // Free parameters are the beta (unless held), one amplitude per component, and each
        // lifetime that is not held.
        var parameters = (model.Beta is { Held: true } ? 0 : 1) + count + lifetimes.Count(g => !g.Held);
        // Example: a 20-channel background window and a 100-channel tail, with free beta and one
        // free lifetime, give 120 - 3 = 117 degrees of freedom.
        var dof = backTo - backFrom + tailTo - tailFrom - parameters;
        return result(
            fit.Background,
            fit.BackgroundError,
            Enumerable.Range(0, count).Select(l => new FitComponent(
                fit.Lifetime(l) * ns,
                fit.LifetimeError(l) * ns,
                fit.Amplitude(l),
                fit.AmplitudeError(l),
                fit.Fraction(l),
                fit.FractionError(l))),
            dof > 0 ? 2 * fit.Outcome.FinalCost / dof : double.NaN,
            fit.Termination.ToString());
    }

    /// <summary>The beta parameter's box: a single point when held, otherwise its bounds
    /// (0 to +∞ where unset); null when the model has no beta.</summary>
    internal static Bounds? BetaBox(FlimModel model) => model.Beta is { } beta
        ? beta.Held
            ? new Bounds([beta.Guess], [beta.Guess])
            : new Bounds([beta.Min ?? 0], [beta.Max ?? double.PositiveInfinity])
        : null;

    /// <summary>The shift parameter's box in channels: a single point when held, otherwise its
    /// bounds, a missing side taken from the first entry of <paramref name="own"/>; null when the
    /// model has no shift or the shift names no bound.</summary>
    internal static Bounds? ShiftBox(FlimModel model, double ns, Bounds own)
    {
        if (model.Shift is not { } s)
        {
            return null;
        }
        var guess = s.Guess / ns;
        if (s.Held)
        {
            return new Bounds([guess], [guess]);
        }
        if (s.Min is null && s.Max is null)
        {
            return null;
        }
        var lo = s.Min is { } m ? m / ns : own.Lower[0];
        var hi = s.Max is { } x ? x / ns : own.Upper[0];
        return new Bounds([lo], [hi]);
    }

    /// <summary>The tail window in channels: the model's own window when it sets one, otherwise
    /// from past the peak to the end of the range.</summary>
    public static (int From, int To) Tail(PooledDecay decay, FlimModel model, DtRange? dtRange = null)
    {
        var p = decay.Photons;
        var ns = decay.ChannelPicoseconds / 1000;
        if (model.Tail is { } w)
        {
            return Channels(w, ns, 0, p.Length);
        }
        if (p.Length == 0)
        {
            return (0, 0);
        }

        var peak = Peak(p);
        var length = p.Length;
        var lo = dtRange is { } win ? Channels(win.Range, ns, 0, peak).From : 0;
        // The tail end never falls before the peak, even when the range ends earlier.
        var hi = dtRange is { } win2 ? Math.Max(peak, Channels(win2.Range, ns, 0, length).To) : length;

        // The rise from 0.1 to 0.9 of the peak's height above the floor, read inside the range;
        // the tail starts 1.2 rise widths past the peak.
        var floor = Floor(p, lo, peak);
        var height = p[peak] - floor;
        var back = Back(p, peak, lo, floor + 0.9 * height);
        var bound = Back(p, back, lo, floor + 0.1 * height);
        // Example: peak 50, 0.9 crossing 48 and 0.1 crossing 45 give 1.2 × 3 = 3.6, rounded up to
        // 4, so the tail is [54, hi). The start is capped at hi, so the window is never inverted.
        return (Math.Min(peak + (int)Math.Ceiling(1.2 * (back - bound)), hi), hi);
    }

    /// <summary>The background window in channels: the model's own window when it sets one,
    /// otherwise the range's floor window, otherwise the channels before the laser rise,
    /// capped by the tail start.</summary>
    public static (int From, int To) Background(PooledDecay decay, FlimModel model, int tailFrom, DtRange? dtRange = null)
    {
        var p = decay.Photons;
        var ns = decay.ChannelPicoseconds / 1000;
        if (model.Background is { } w)
        {
            return Channels(w, ns, 0, tailFrom);
        }
        if (p.Length == 0)
        {
            return (0, 0);
        }

        var peak = Peak(p);
        var lo = dtRange is { } win ? Channels(win.Range, ns, 0, peak).From : 0;
        // An explicit floor window in the range wins over the automatic one, but still stays
        // between lo and the tail start.
        if (dtRange?.Floor is { } f)
        {
            return Channels(f, ns, lo, tailFrom);
        }
        var floor = Floor(p, lo, peak);
        var back = Back(p, peak, lo, floor + Rise * (p[peak] - floor));
        // The window ends where the rise passes 1% of the height, never past the tail start and
        // never before lo.
        return (lo, Math.Max(lo, Math.Min(back, tailFrom)));
    }

    /// <summary>The last channel before the rise in [from, to): the rise crossing, moved back by
    /// 1.2 widths of the 0.1 to 0.9 rise; <paramref name="from"/> when the range is empty or its
    /// peak does not stand clear of the floor.</summary>
    internal static int BeforeRise(int[] photons, int from, int to)
    {
        if (to <= from)
        {
            return from;
        }
        var peak = from;
        for (var i = from; i < to; i++)
        {
            if (photons[i] > photons[peak])
            {
                peak = i;
            }
        }

        var floor = Floor(photons, from, peak);
        var height = photons[peak] - floor;
        // The +1 keeps a zero floor from accepting any peak: with a floor of 0, the peak must
        // stand at least 10 counts high.
        if (height < Stands * (floor + 1))
        {
            return from;
        }
        var back = Back(photons, peak, from, floor + Rise * height);
        var upperCrossing = Back(photons, peak, from, floor + 0.9 * height);
        var lowerCrossing = Back(photons, upperCrossing, from, floor + 0.1 * height);
        // Moving back another 1.2 rise widths keeps the rise's foot out. The result is never below
        // from.
        return Math.Max(from, back - (int)Math.Ceiling(1.2 * (upperCrossing - lowerCrossing)));
    }

    /// <summary>A starting lifetime from the median arrival time over [from, to), bounded between
    /// a tenth of a channel and a hundred times the window (never below that tenth). Where the median gives no finite
    /// lifetime, the window's length is taken.</summary>
    public static LifetimeGuess Guess(PooledDecay decay, int from, int to)
    {
        var ns = decay.ChannelPicoseconds / 1000;
        var peakToPeak = (to - from) * ns;
        long total = 0;
        for (var l = from; l < to; l++)
        {
            total += decay.Photons[l];
        }
        var half = total / 2.0;
        var held = 0.0;
        var width = peakToPeak / 2;
        for (var l = from; l < to; l++)
        {
            var count = decay.Photons[l];
            if (count > 0 && held + count >= half)
            {
                // The median is interpolated inside its channel. Example: 40 counts still needed
                // in a channel of 80 puts the median half a channel into it.
                width = (l - from + (half - held) / count) * ns;
                break;
            }
            held += count;
        }
        // A tenth of a channel (ns / 10), the lower bound on the lifetime.
        var floor = ns / Stands;
        var top = Math.Max(floor, 100 * peakToPeak);
        var tau = QuickLifetime.FromMedian(width, peakToPeak);
        return new(Math.Clamp(double.IsFinite(tau) ? tau : peakToPeak, floor, top), floor, top, false);
    }

    private static int Peak(int[] photons)
    {
        if (photons.Length == 0)
        {
            return 0;
        }

        // On ties, the first channel holding the maximum is taken.
        return Array.IndexOf(photons, photons.Max());
    }

    /// <summary>The mean of the first quarter of the channels between <paramref name="from"/> and
    /// the peak; 0 when that quarter is empty.</summary>
    private static double Floor(int[] photons, int from, int peak)
    {
        var quarter = (peak - from) / 4;
        var sum = 0.0;
        for (var i = from; i < from + quarter; i++)
        {
            sum += photons[i];
        }
        // A span shorter than four channels gives no quarter, so 0 is returned rather than
        // dividing by zero.
        if (quarter <= 0)
        {
            return 0;
        }
        return sum / quarter;
    }

    private static int Back(int[] photons, int at, int from, double threshold)
    {
        var i = at;
        // Walks left while the previous channel is above the threshold, returning the first
        // channel of that run; it never goes below from.
        while (i > from && photons[i - 1] > threshold)
        {
            i--;
        }

        return i;
    }

    // Nanoseconds to channel indexes, clamped to [lo, hi].
    internal static (int From, int To) Channels(TimeWindow w, double ns, int lo, int hi)
    {
        // The 1e-9 nudges keep an edge lying exactly on a channel boundary from rounding outward
        // through floating-point error. The end is clamped to at least from, so the window is
        // never negative.
        var from = Math.Clamp((int)Math.Floor(w.From / ns + 1e-9), lo, hi);
        return (from, Math.Clamp((int)Math.Ceiling(w.To / ns - 1e-9), from, hi));
    }
}
