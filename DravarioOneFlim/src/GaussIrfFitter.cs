/*
 * Fits a multi-piece Gaussian instrument response (GaussIrf) to a decay's own rising peak, and
 * fits decays reconvolved with a recorded response. FindIrf first runs a tail fit, turns its
 * background, amplitudes and lifetimes into the seed and bounds for GaussIrfDecayFit.FitIrf, and
 * then records the fitted pieces back in nanoseconds. Fit turns a recorded response into
 * window-relative channels with Irf, runs the reused _fit over the Window slice, and converts the
 * results back to nanoseconds. FindLifetimes repeats FindIrf and Fit through FindAndFit with one
 * more lifetime each round, and keeps the last round that passes Unsound and the deviance test.
 * Throughout, ns is the channel width, ChannelPicoseconds / 1000.
 */
using Dravario.Gauss;
using Dravario.Runtime.Histogram;
using System.Runtime.CompilerServices;

namespace Dravario.One.Flim;

/// <summary>
/// Finds a GaussIrf in a decay's own bright peak and fits decays reconvolved with it.
/// </summary>
public sealed class GaussIrfFitter
{
  /// <summary>Pieces in a GaussIrf.</summary>
  public const int Pieces = 3;

  /// <summary>
  /// Passed to FitIrf in channels as TailsNs / ns, so 0.025 ns channels give 4.
  /// </summary>
  private const double TailsNs = 0.1;

  /// <summary>
  /// Passed to every DoublingBins built here, in both FindIrf and Fit.
  /// </summary>
  internal const int BinsPerWidth = 16;
  /// <summary>
  /// Serves as the mass fraction in Passed and as the deviance ratio that FindLifetimes needs
  /// before it keeps an added lifetime.
  /// </summary>
  internal const double IrfGone = 0.9;
  internal const double IrfCome = 0.000001;
  /// <summary>
  /// Used only to word the stop message, which matches the 1 − 0.9 test on IrfGone.
  /// </summary>
  private const double Lowers = 0.1;
  private const double LeastShare = 0.01;
  private const double WorstError = 0.5;

  /// <summary>
  /// One fitter object is reused by every Fit call on this instance.
  /// </summary>
  private readonly GaussIrfDecayFit _fit = new();

  /// <summary>Fits the tail that seeds FindIrf.</summary>
  private readonly TailFitter _tail = new();

  /// <summary>Finds the window the fit runs in: the model's, or else the wanted dt
  /// range from its rise on.</summary>
  public static (int From, int To) Window(PooledDecay decay, FlimModel model, DtRange? dtRange = null)
  {
    int bins = decay.Photons.Length;
    double ns = decay.ChannelPicoseconds / 1000.0;
    // A window on the model overrides the dt range and any rise search.
    if (model.Window is { } wanted) return TailFitter.Channels(wanted, ns, 0, bins);
    int a = 0, b = bins;
    if (dtRange is not null)
      (a, b) = TailFitter.Channels(dtRange.Range, ns, 0, bins);
    // The 1e-9 keeps a whole channel from flooring one low: 0.3 / 0.1 gives 2.9999999999999996,
    // which with the nudge floors to 3.
    int from = dtRange?.BeforeRise is { } before
      ? (int)Math.Floor(before / ns + 1e-9)
      : TailFitter.BeforeRise(decay.Photons, a, b);
    // A rise at or past the window's end falls back to the range start; otherwise the start is
    // clamped to no earlier than a.
    return (from < b ? Math.Max(a, from) : a, b);
  }

  /// <summary>Builds a GaussIrf in channels from a recorded IRF in nanoseconds.</summary>
  public static GaussIrf Irf(FlimIrf irf, double ns, int from, double shift = 0.0)
  {
    int pieces = irf.Pieces.Count;
    Span<double> p = stackalloc double[GaussIrf.ParameterCount(pieces)];
    for (int j = 0; j < pieces; j++)
    {
      IrfPiece piece = irf.Pieces[j];
      // Mu becomes relative to the window start, plus any shift: 2.5 ns at 0.05 ns per channel
      // with from = 40 gives 50 − 40 = 10.
      p[GaussIrf.MuAt(pieces, j)] = piece.Mu / ns - from + shift;
      p[GaussIrf.SigmaAt(pieces, j)] = piece.Sigma / ns;
      p[GaussIrf.TauAt(pieces, j)] = piece.Tau / ns;
      // Only the pieces after the first take their weight from the record.
      if (j > 0)
        p[GaussIrf.WeightAt(pieces, j)] = piece.Weight;
    }
    return new GaussIrf(p);
  }

  /// <summary>Where the Response passes nine-tenths of its mass.</summary>
  internal static int Passed(ReadOnlySpan<double> response)
  {
    double sum = 0.0, cum = 0.0;
    foreach (double b in response) sum += b;
    // Returns a count, not an index: [1,2,3,4] sums to 10, cum reaches 10 ≥ 9 at j = 3, so 4. An
    // all-zero response returns 1, and an empty one returns 0.
    for (int j = 0; j < response.Length; j++)
    {
      cum += response[j];
      if (cum >= IrfGone * sum) return j + 1;
    }
    return response.Length;
  }

  /// <summary>First channel by which a millionth of the response's mass has come.</summary>
  internal static int Risen(ReadOnlySpan<double> response)
  {
    double sum = 0.0, cum = 0.0;
    foreach (double b in response) sum += b;
    // Returns the index itself: [0,0,5] passes 5e-6 at j = 2. An empty response gives 0.
    for (int j = 0; j < response.Length; j++)
    {
      cum += response[j];
      if (cum >= IrfCome * sum) return j;
    }
    return 0;
  }

  #region IRF

  /// <summary>Fits the GaussIrf in the decay's own peak, seeded by a tail fit.</summary>
  public FlimIrf FindIrf(
    PooledDecay decay,
    FlimModel model,
    string root,
    DtRange? dtRange = null,
    CancellationToken ct = default,
    Action<int>? seeded = null)
  {
    double ns = decay.ChannelPicoseconds / 1000.0;
    // A tail-only fit of the same decay supplies the seed, with no recording or time span.
    FlimResult seed = _tail.Fit(decay, model with { Kind = ModelKind.Tail }, 0, 0, null, dtRange, ct);
    ct.ThrowIfCancellationRequested();
    if (seed.Components.Count == 0 || seed.Verdict == "Failure")
      throw new InvalidOperationException("no IRF: the tail's fit ended " + seed.Verdict);
    // The bounds cover as many lifetimes as the tail fit found.
    Bounds irfBox = Box(decay, model, ns, seed.Components.Count, dtRange);

    (int from, int to) = Window(decay, model, dtRange);
    // The seed is laid out as background, then every amplitude, then every lifetime in channels,
    // so two components give five values.
    List<double> seedBlock =
      [
        seed.Background,
        .. seed.Components.Select(c => c.Amplitude),
        .. seed.Components.Select(c => c.Lifetime / ns)
      ];
    double[] seedParams = [.. seedBlock];
    // The tail start is made relative to the window and must fall inside it, or there is no anchor
    // for DoublingBins.
    int tailFrom = TailFitter.Channels(seed.TailSpan, ns, 0, decay.Photons.Length).From - from;
    if (tailFrom < 0 || tailFrom >= to - from)
      throw new InvalidOperationException("no IRF: the tail starts outside the window");

    GaussIrfDecayFitResult result = GaussIrfDecayFit.FitIrf(
      decay.Photons.AsSpan(from, to - from),
      seedParams,
      tailFrom,
      irfBox,
      Pieces,
      TailsNs / ns,
      ct: ct,
      seeded: (pass, _) => seeded?.Invoke(pass),
      bins: new DoublingBins(to - from, BinsPerWidth, tailFrom));
    ct.ThrowIfCancellationRequested();
    if (result.Termination == Termination.Failure)
      throw new InvalidOperationException("no IRF: its fit failed");

    // Record adds from back, so each Mu is stored as an absolute time.
    return Record(result.Irf, ns, from, root);
  }

  /// <summary>Adds lifetimes one at a time, up to six, while each addition is sound and
  /// lowers the deviance per degree by at least a tenth.</summary>
  public LifetimeChoice FindLifetimes(
    PooledDecay decay,
    FlimModel model,
    string root,
    DtRange? dtRange = null,
    CancellationToken ct = default,
    Action<int>? trying = null)
  {
    // The tail's guess supplies the Min/Max that clamp every seeded and reported lifetime.
    LifetimeGuess box = Guessed(decay, model, dtRange);
    // Irf is cleared so every FindIrf recomputes the response for the current lifetime count.
    FlimModel withIrf = model with { Kind = ModelKind.GaussIrf, Irf = null, Lifetimes = FlimModel.One };
    trying?.Invoke(1);
    var (irf, fit) = FindAndFit(decay, withIrf, root, dtRange, ct);
    List<double> devs = [fit.DeviancePerDegree];
    string? stopped = null;
    for (int k = 2; k <= FlimModel.MaxLifetimes && stopped is null; k++)
    {
      ct.ThrowIfCancellationRequested();
      trying?.Invoke(k);
      double[] components = [.. fit.Components.Select(c => c.Lifetime)];
      (FlimIrf Irf, FlimResult Result)? bestFit = null;
      string? noneFound = null;
      // One seed adds a shorter lifetime and one adds a longer one: [1, 4] ns gives [0.33, 1, 4]
      // and [1, 4, 12], each clamped to the box.
      double[][] seeds =
      [
        [components.Min() / 3.0, .. components],
        [.. components, components.Max() * 3.0]
      ];
      foreach (double[] sweep in seeds)
        try
        {
          var took = FindAndFit(decay, withIrf with
          {
            Lifetimes = new(sweep.Select(t => box with
            {
              Guess = Math.Clamp(t, box.Min, box.Max)
            }))
          }, root, dtRange, ct);
          // A fit that dropped or merged a component is ignored, and of the rest the lower D/ν
          // wins.
          if (took.Result.Components.Count == k
              && (bestFit is null || took.Result.DeviancePerDegree < bestFit.Value.Result.DeviancePerDegree))
            bestFit = took;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
          // Only the first failure message is kept for the stop reason.
          noneFound ??= e.Message;
        }
      if (bestFit is not { } adding) { stopped = $"{k} found none: {noneFound}"; break; }
      double dev = adding.Result.DeviancePerDegree;
      devs.Add(dev);
      string? unsound = Unsound(adding.Result);
      // The negated test makes a NaN deviance stop the search. From 1.20, a new 1.10 stops it
      // because it exceeds 1.08.
      stopped = unsound is not null ? $"{k} {unsound}"
        : !(dev <= IrfGone * fit.DeviancePerDegree) ? $"{k} lowers D/ν by under {Lowers * 100:0} %"
        : null;
      // When stopped is set, the previous IRF and fit stay as the answer.
      if (stopped is null) (irf, fit) = adding;
    }

    // The reported lifetimes are the kept fit's lifetimes clamped into the tail's box.
    return new(
      irf,
      fit,
      new([.. fit.Components.Select(c => box with
      {
        Guess = Math.Clamp(c.Lifetime, box.Min, box.Max)
      })]),
      new(devs),
      stopped);
  }

  /// <summary>A reason a fit's parameters aren't fit to ride with: a verdict other than
  /// converged, a share under one per cent, or a lifetime error over fifty per cent.</summary>
  public static string? Unsound(FlimResult result)
  {
    if (result.Verdict != "Converged") return "ended " + result.Verdict;
    // The negated comparisons count a NaN fraction or error as failing.
    if (result.Components.Any(c => !(c.Fraction >= LeastShare)))
      return $"has a share under {LeastShare * 100:0} %";
    // For example, a lifetime of 2 ns with a 1.2 ns error fails because the error exceeds 1.0 ns.
    return result.Components.Any(c => !(c.LifetimeError <= WorstError * c.Lifetime))
      ? $"has a lifetime no better than ±{WorstError * 100:0} %"
      : null;
  }

  /// <summary>FindIrf then Fit; throws when the fit finds no components.</summary>
  private (FlimIrf Irf, FlimResult Result) FindAndFit(
    PooledDecay decay,
    FlimModel model,
    string root,
    DtRange? dtRange,
    CancellationToken ct)
  {
    FlimIrf irf = FindIrf(decay, model, root, dtRange, ct);
    FlimResult result = Fit(decay, model with { Irf = irf }, 0, 0, null, dtRange, ct);
    ct.ThrowIfCancellationRequested();
    // The throw carries the fit's verdict, so FindLifetimes can report it as its stop reason.
    return result.Components.Count > 0 ? (irf, result) : throw new InvalidOperationException(result.Verdict);
  }

  /// <summary>Fits a GaussIrf to a window of a recorded response.</summary>
  public static FlimIrf FindIrfInResponse(
    PooledDecay response,
    (int From, int To) window,
    string name,
    CancellationToken ct = default)
  {
    double ns = response.ChannelPicoseconds / 1000.0;
    Span<int> counts = response.Photons.AsSpan(window.From, window.To - window.From);
    GaussIrfFitResult fit = GaussIrfFit.Fit(
      counts,
      GaussIrfFit.Guess(counts, Pieces, null, ct),
      null,
      null,
      ct);
    ct.ThrowIfCancellationRequested();
    // The window start goes to Record so the Mu values come back as absolute times.
    return fit.Termination == Termination.Failure
      ? throw new InvalidOperationException("no IRF: its fit failed")
      : Record(fit.Irf, ns, window.From, name);
  }

  /// <summary>Turns a GaussIrf in channels back into an IRF in nanoseconds.</summary>
  private static FlimIrf Record(GaussIrf irf, double ns, int from, string? root)
    => new(new(Enumerable.Range(0, irf.Pieces).Select(j => new IrfPiece(
      (irf.Mu(j) + from) * ns,
      irf.Sigma(j) * ns,
      irf.Tau(j) * ns,
      irf.Weight(j)))), root);

  #endregion IRF

  #region Fit

  /// <summary>Fits the decay reconvolved with the model's IRF: lifetimes, amplitudes,
  /// background and shift.</summary>
  public FlimResult Fit(
    PooledDecay decay,
    FlimModel model,
    long start,
    long stop,
    Guid? recording,
    DtRange? dtRange = null,
    CancellationToken ct = default)
  {
    double ns = decay.ChannelPicoseconds / 1000.0;
    (int from, int to) = Window(decay, model, dtRange);
    FlimResult Result(double background, double error, IEnumerable<FitComponent> components,
      double deviance, string verdict, double shift = double.NaN, double shiftError = double.NaN)
      => new(model.Effective(), start, stop, decay.ChannelPicoseconds, recording,
        default, default, background, error, new(components), deviance, verdict, TailFitter.Engine)
      {
        Window = new(from * ns, to * ns),
        Shift = shift,
        ShiftError = shiftError
      };
    FlimResult Failure(string verdict)
      => Result(double.NaN, double.NaN, [], double.NaN, verdict);

    FlimIrf? irf = model.Irf;
    // A missing IRF gives a failure result rather than an exception.
    if (irf is null) return Failure("no IRF: find one first");

    var lifetimes = model.Lifetimes.Count > 0 ? model.Lifetimes : new([Guessed(decay, model, dtRange)]);
    int count = lifetimes.Count;
    double[] guess = new double[count], min = new double[count], max = new double[count];
    for (int j = 0; j < count; j++)
    {
      LifetimeGuess l = lifetimes[j];
      guess[j] = l.Guess / ns;
      // A held lifetime is pinned by equal lower and upper bounds.
      if (l.Held) min[j] = max[j] = guess[j];
      else
      {
        min[j] = l.Min / ns;
        max[j] = l.Max / ns;
      }
    }
    double shift = (model.Shift?.Guess ?? 0.0) / ns;

    GaussIrfDecayFitResult fit;
    try
    {
      GaussIrf response = Irf(irf, ns, from);
      double[] peak = new double[to - from];
      // The response is drawn over the window so Passed can place the start of DoublingBins at its
      // 90 % point.
      GaussIrfFit.Model(response, 0.0, 1.0, peak);
      fit = _fit.Run(decay.Photons.AsSpan(from, to - from), response,
        guess, new(min, max), shift, ct: ct,
        bins: new DoublingBins(to - from, BinsPerWidth, Passed(peak)),
        shiftBounds: TailFitter.ShiftBox(model, ns,
          GaussIrfDecayFit.ShiftBounds(response, shift)),
        beta: TailFitter.BetaBox(model));
    }
    catch (ArgumentException e)
    {
      // Strips the " (Parameter 'x')" suffix that ArgumentException appends to its message.
      return Failure((e.ParamName is { } param
        ? e.Message.Replace(" (Parameter '" + param + "')", "")
        : e.Message));
    }

    bool beta = model.Beta is not { Held: true };
    bool shifted = model.Shift is not { Held: true };
    // Free parameters: beta and shift when not held, one amplitude per lifetime, and each free
    // lifetime. Two free lifetimes in 200 channels give 6 parameters, so 194 degrees.
    int wanted = (beta ? 1 : 0) + (shifted ? 1 : 0)
      + count + lifetimes.Count(g => !g.Held);
    int degrees = to - from - wanted;

    return Result(
      fit.Background,
      fit.BackgroundError,
      Enumerable.Range(0, count).Select(l =>
        new FitComponent(
          fit.Lifetime(l) * ns,
          fit.LifetimeError(l) * ns,
          fit.Amplitude(l),
          fit.AmplitudeError(l),
          fit.Fraction(l),
          fit.FractionError(l))),
      degrees > 0 ? fit.Deviance / degrees : double.NaN,
      fit.Termination.ToString(),
      fit.Shift * ns,
      fit.ShiftError * ns);
  }

  #endregion Fit

  /// <summary>Where the fit's lifetimes start: the decay's own tail.</summary>
  internal static LifetimeGuess Guessed(PooledDecay decay, FlimModel model, DtRange? dtRange = null)
  {
    var (from, to) = TailFitter.Tail(decay, model, dtRange);
    return TailFitter.Guess(decay, from, to);
  }

  /// <summary>Bounds in channels for k lifetimes: the model's lifetime guesses in order,
  /// the last one repeated, or the tail's guess; a held guess bounds itself.</summary>
  private static Bounds Box(PooledDecay decay, FlimModel model, double ns, int k, DtRange? dtRange)
  {
    // The guesses are sorted by Guess, so bounds rise with the lifetime's index.
    LifetimeGuess[] guesses = [.. (model.Lifetimes.Count > 0
      ? model.Lifetimes.ToArray() : [Guessed(decay, model, dtRange)]).OrderBy(g => g.Guess)];
    double[] min = new double[k], max = new double[k];
    for (int j = 0; j < k; j++)
    {
      // Indices beyond the guesses reuse the last one: guesses of 0.5 and 3 ns with k = 3 give the
      // third lifetime the 3 ns bounds.
      LifetimeGuess guess = guesses[Math.Min(j, guesses.Length - 1)];
      if (guess.Held) min[j] = max[j] = guess.Guess / ns;
      else
      {
        min[j] = guess.Min / ns;
        max[j] = guess.Max / ns;
      }
    }
    return new(min, max);
  }
}
