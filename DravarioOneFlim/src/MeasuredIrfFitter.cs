using Dravario.Gauss;

namespace Dravario.One.Flim;

/// <summary>
/// Fits a decay with a measured instrument response, reconvolving its own counts.
/// </summary>
public sealed class MeasuredIrfFitter
{
  private readonly MeasuredIrfDecayFit _fit = new();

  /// <summary>Fewest bins the floor is averaged over before it falls back to the
  /// quietest window.</summary>
  private const int FloorChannels = 16;

  /// <summary>The dark floor of a recorded response: the mean of its bins from the
  /// start of its dt range to its peak or the range's end, or, where that span is
  /// short, the quietest window before the peak.</summary>
  public static double Floor(ReadOnlySpan<int> response)
  {
    // The peak is searched from the dt range's start, so earlier bins never count.
    var (start, end, _) = DtRangeFinder.Find(response);
    int peak = start;
    for (int j = start; j < response.Length; j++)
      if (response[j] > response[peak]) peak = j;
    // The averaged span ends at the peak or the range end, whichever comes first, so the rise is
    // left out.
    int cut = Math.Min(end, peak);

    // Needs at least 16 bins before averaging the whole span.
    if (cut - start >= FloorChannels)
    {
      double dark = 0.0;
      for (int j = start; j < start + cut - start; j++) dark += response[j];
      return dark / (cut - start);
    }

    // A short span takes the quietest window of up to [FloorChannels] bins
    // before the peak.
    int width = Math.Min(FloorChannels, peak - start);
    // A peak at the range start leaves nothing before it, so the floor is zero.
    if (width < 1) return 0.0;
    double sum = 0.0, windowed = double.PositiveInfinity;
    for (int j = start; j < peak; j++)
    {
      sum += response[j];
      // A sliding sum of width bins. Each window's mean is checked once it is full, and the lowest
      // is kept.
      if (j >= start + width) sum -= response[j - width];
      if (j >= start + width - 1)
        windowed = Math.Min(windowed, sum / width);
    }
    return windowed;
  }

  /// <summary>A window of a response's counts with its dark floor taken away.</summary>
  public static double[] Counts(PooledDecay response, (int From, int To) window, double floor)
  {
    double[] counts = new double[window.To - window.From];
    for (int j = 0; j < counts.Length; j++)
      counts[j] = Math.Max(0.0, response.Photons[window.From + j] - floor);
    return counts;
  }

  public static MeasuredIrf Irf(ResponseDecay response, (int From, int To) window, FlimModel model)
    => new(Counts(response.Decay, window, model.ResponseFloor ?? response.Floor));

  /// <summary>Fits the decay with its measured instrument response.</summary>
  public FlimResult Fit(
    PooledDecay decay,
    ResponseDecay? response,
    FlimModel model,
    long start,
    long stop,
    Guid? recording,
    DtRange? dtRange = null,
    CancellationToken ct = default)
  {
    double ns = decay.ChannelPicoseconds / 1000.0;
    (int from, int to) = GaussIrfFitter.Window(decay, model, dtRange);
    FlimResult Result(double background, double error, IEnumerable<FitComponent> components,
      double deviance, string verdict, double shift = double.NaN, double shiftError = double.NaN,
      double reference = double.NaN, double referenceError = double.NaN)
      => new(model.Effective(), start, stop, decay.ChannelPicoseconds, recording,
        default, default, background, error, new(components), deviance, verdict, TailFitter.Engine)
      {
        Window = new(from * ns, to * ns),
        Shift = shift,
        ShiftError = shiftError,
        ReferenceLifetime = reference,
        ReferenceLifetimeError = referenceError
      };
    FlimResult Failure(string verdict)
      => Result(double.NaN, double.NaN, [], double.NaN, verdict);
    // Without a response there is nothing to reconvolve, so this returns a verdict and does not
    // throw.
    if (response is null) return Failure("no response: name one first");

    var lifetimes = model.Lifetimes.Count > 0 ? model.Lifetimes : new([GaussIrfFitter.Guessed(decay, model, dtRange)]);
    int count = lifetimes.Count;
    double[] guess = new double[count], min = new double[count], max = new double[count];
    for (int j = 0; j < count; j++)
    {
      LifetimeGuess guessed = lifetimes[j];
      guess[j] = guessed.Guess / ns;
      if (guessed.Held) min[j] = max[j] = guess[j];
      else
      {
        min[j] = guessed.Min / ns;
        max[j] = guessed.Max / ns;
      }
    }
    // Reference is in channels. When free, its upper bound uses at least one channel, so a tiny
    // guess still gets room up to ten.
    double reference = model.Reference / ns;
    // A free reference lifetime runs from zero to ten times its guess, or ten
    // channels when the guess is shorter than one.
    Bounds? referenceBounds = model.ReferenceFree
      ? new Bounds([0.0], [10.0 * Math.Max(reference, 1.0)])
      : null;
    double shift = (model.Shift?.Guess ?? 0.0) / ns;

    MeasuredIrfDecayFitResult fit;
    try
    {
      // The response uses the same channel window as the decay, so both line up bin for bin.
      MeasuredIrf irf = Irf(response, (from, to), model);
      fit = _fit.Run(decay.Photons.AsSpan(from, to - from), irf,
        guess, new(min, max), shift, reference, referenceBounds, cancellationToken: ct,
        shiftBounds: TailFitter.ShiftBox(model, ns,
          MeasuredIrfDecayFit.ShiftBounds(irf, shift)),
        betaBounds: TailFitter.BetaBox(model));
    }
    catch (ArgumentException e)
    {
      return Failure((e.ParamName is { } param
        ? e.Message.Replace(" (Parameter '" + param + "')", "")
        : e.Message));
    }

    bool beta = model.Beta is not { Held: true };
    bool shifted = model.Shift is not { Held: true };
    int wanted = (beta ? 1 : 0) + (shifted ? 1 : 0)
      + count + (model.ReferenceFree ? 1 : 0) + lifetimes.Count(g => !g.Held);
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
      degrees > 0 ? 2.0 * fit.Outcome.FinalCost / degrees : double.NaN,
      fit.Termination.ToString(),
      fit.Shift * ns,
      fit.ShiftError * ns,
      fit.ReferenceLifetime * ns,
      fit.ReferenceLifetimeError * ns);
  }
}
