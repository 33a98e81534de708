using Dravario.Runtime;
using Dravario.Runtime.Histogram;
using System.Runtime.InteropServices;

namespace Dravario.Gauss;

/// <summary>
/// Fits a decay histogram with lifetimes convolved with a Gaussian-piece IRF shifted by <c>δ</c>. It fits the lifetimes'
/// amplitudes, the background and the shift, or, through <see cref="FitIrf"/>, the IRF as well.
/// </summary>
public sealed partial class GaussIrfDecayFit
{
  /// <summary>
  /// How far the fitted shift may wander from the guess by default, in units of the heaviest IRF piece's breadth.
  /// </summary>
  public const double ShiftReach = 5;

  /// <summary>The longest delay reach of the free-form family, in breadths <c>σ</c>.</summary>
  public const double PieceReach = 6;

  /// <summary>The weight-decay range of one IRF piece, in breadths <c>σ</c>.</summary>
  public const double PieceWidths = 4;

  /// <summary>
  /// The instance holds one fitter and grows its buffers, so a single instance serves one call at a
  /// time.
  /// </summary>
  private readonly ModelFit _fit = new();
  private GaussIrfShapes? _shapes;
  private int[] _counts = [];
  private double[] _theta = [];
  private double[] _full = [];
  private double[] _lower = [];
  private double[] _upper = [];

  /// <summary>
  /// The deconvolution of <paramref name="decay"/> by <paramref name="irf"/> displaced by <paramref name="shift"/>. The shift
  /// is fitted from there, within <see cref="ShiftBounds"/>.
  /// </summary>
  public static GaussIrfDecayFitResult Fit(
    ReadOnlySpan<int> decay, GaussIrf irf, ReadOnlySpan<double> guess, Bounds bounds, double shift = 0,
    LevenbergMarquardtOptions? options = null, CancellationToken ct = default, DoublingBins? bins = null)
    => new GaussIrfDecayFit().Run(decay, irf, guess, bounds, shift, options, ct, bins);

  /// <summary>
  /// Fits as <see cref="Fit"/> does. It reuses this instance's buffers across calls, and its shape frame when the shapes
  /// repeat.
  /// </summary>
  /// <param name="shiftBounds">
  /// The box the shift is fitted in, or <see langword="null"/> for <see cref="ShiftBounds"/> around <paramref name="shift"/>.
  /// </param>
  /// <param name="beta">
  /// Bounds on the background, or <see langword="null"/>. What they allow decides whether the background is a fitted
  /// amplitude or a fixed offset, and whether the amplitudes are boxed.
  /// </param>
  public GaussIrfDecayFitResult Run(
    ReadOnlySpan<int> decay, GaussIrf irf, ReadOnlySpan<double> guess, Bounds bounds, double shift = 0,
    LevenbergMarquardtOptions? options = null, CancellationToken ct = default, DoublingBins? bins = null,
    Bounds? shiftBounds = null, Bounds? beta = null)
  {
    // All the argument checks run before any buffer is grown or written, so a rejected call leaves
    // the reused state as it was.
    int k = Check(decay, irf, guess, bounds, shift);
    DecayComponents.CheckShiftBounds(shift, shiftBounds);
    var (offset, boxed) = DecayComponents.CheckBeta(beta);
    int pieces = irf.Pieces;
    int d = GaussIrf.ParameterCount(pieces);
    // The observations are the bins when a layout is given, and there must be at least as many as
    // the 2 + 2K decay parameters. For K = 2 that is 6.
    int obs = Check(bins, decay.Length, 2 + 2 * k);
    // The shape frame holds a background row only when the background is fitted. Under a fixed
    // offset the row is left out, so the inner count drops by one.
    var shapes = Shapes(decay.Length, bins, pieces, k, !offset);
    // For example, with 3 pieces the IRF takes ParameterCount(3) values. Those are followed by the
    // shift and then K lifetimes, so q = d + 1 + K.
    int q = d + 1 + k;               // the IRF, its shift, then the lifetimes
    int inner = (offset ? 0 : 1) + k;  // the amplitudes, with the background unless it is an offset
    int m = inner + q;
    Buffers.Grow(ref _counts, obs);
    Buffers.Grow(ref _theta, q);
    Buffers.Grow(ref _full, m);
    Buffers.Grow(ref _lower, q);
    Buffers.Grow(ref _upper, q);

    var counts = _counts.AsSpan(0, obs);
    if (bins is null) decay.CopyTo(counts);
    else bins.Rebin(decay, counts);

    var theta = _theta.AsSpan(0, q);
    // The IRF's values go into theta and into both bounds. Its lower and upper bounds are equal,
    // which holds the IRF fixed here while the shift and lifetimes move.
    irf.Parameters.CopyTo(theta);
    theta[d] = shift;
    guess.CopyTo(theta[(d + 1)..]);
    var lower = _lower.AsSpan(0, q);
    var upper = _upper.AsSpan(0, q);
    irf.Parameters.CopyTo(lower);
    irf.Parameters.CopyTo(upper);
    var sb = shiftBounds ?? ShiftBounds(irf, shift);
    lower[d] = sb.Lower[0];
    upper[d] = sb.Upper[0];
    bounds.Lower.CopyTo(lower[(d + 1)..]);
    bounds.Upper.CopyTo(upper[(d + 1)..]);
    var box = new Bounds(lower, upper);

    // This array is laid out as (β?, A_1..A_K, δ, τ_1..τ_K). The IRF parameters are dropped from
    // what is returned.
    var folded = new double[inner + 1 + k]; // the amplitudes, then the shift and the lifetimes
    var freedTheta = new double[folded.Length];
    var full = _full.AsSpan(0, m);

    var outcome = _fit.RunPoisson(
      shapes, counts, theta, folded.AsSpan(0, inner), full, box, default(ReadOnlySpan<bool>), Over(bins, options), ct,
      offset ? DecayComponents.Offset(beta!.Lower[0], obs, bins) : null,
      boxed ? DecayComponents.AmplitudeBox(beta!, inner) : null);

    // Copying from d onward skips the pinned IRF values and keeps the shift and the lifetimes.
    theta.Slice(d).CopyTo(folded.AsSpan(inner));
    full[..inner].CopyTo(freedTheta);
    // The uncertainties take the same layout. They are the amplitude part of full, followed by
    // full past the IRF block.
    full.Slice(inner + d).CopyTo(freedTheta.AsSpan(inner));
    var covariance = new double[m * m];
    _fit.GetCovariance(covariance.AsSpan().AsSpan2D(m, m));

    // Under a fixed offset, the β slot is put back into the results at the given value. The layout
    // then matches the fitted-background case.
    if (offset)
    {
      (folded, freedTheta, covariance) = DecayComponents.WithBeta(beta!.Lower[0], folded, freedTheta, covariance);
    }

    // Unbinned, the final cost is half the deviance. Binned, the cost is over bins, so the
    // deviance is recomputed channel by channel.
    double deviance = bins is null ? 2 * outcome.Outcome.FinalCost : Deviance(decay, irf, folded);
    return Sorted(outcome.Outcome, irf, folded, freedTheta, covariance, d, deviance);
  }

  /// <summary>
  /// The Poisson deviance of the channels against the model at <paramref name="x"/>. Each channel's mean is the amplitudes
  /// dotted with its basis column.
  /// </summary>
  internal static double Deviance(ReadOnlySpan<int> decay, GaussIrf irf, ReadOnlySpan<double> x)
  {
    // The layout of x is (β, A_1..A_K, δ, τ_1..τ_K), so K = (length − 2) / 2.
    int k = (x.Length - 2) / 2, length = decay.Length;
    int pieces = irf.Pieces, d = GaussIrf.ParameterCount(pieces);
    var shapes = new GaussIrfShapes(length, pieces, k, true);

    var parameters = new double[d + 1 + k];
    irf.Parameters.CopyTo(parameters);
    // The shift and the lifetimes follow the IRF block in the shape parameters.
    x.Slice(1 + k).CopyTo(parameters.AsSpan(d));

    var basis = new double[(1 + k) * length].AsSpan().AsSpan2D(1 + k, length);
    shapes.Evaluate(parameters, basis);

    double deviance = 0;

    for (int sample = 0; sample < length; sample++)
    {
      double mean = 0;

      // Row 0 is the background and rows 1..K are the lifetimes, so x[0..K] weight them in that
      // order.
      for (int shape = 0; shape <= k; shape++)
        mean += x[shape] * basis[shape, sample];

      double r = PoissonDeviance.Residual(decay[sample], mean).Residual;
      deviance += r * r;
    }

    return deviance;
  }

  /// <summary>
  /// The deconvolution of a decay whose IRF is not known. The IRF is seeded from the tail fit <paramref name="tail"/> that
  /// starts at <paramref name="tailStart"/>, and is then fitted freely together with the shift, lifetimes and amplitudes.
  /// </summary>
  /// <remarks>
  /// <paramref name="tail"/> is laid out as <c>(β, A_1..A_K, τ_1..τ_K)</c>, with <c>K =</c>
  /// <c><paramref name="bounds"/>.Count</c>.
  /// </remarks>
  public static GaussIrfDecayFitResult FitIrf(
    ReadOnlySpan<int> decay, ReadOnlySpan<double> tail, int tailStart, Bounds bounds,
    int pieces = 3, double tails = double.PositiveInfinity,
    LevenbergMarquardtOptions? options = null, CancellationToken ct = default,
    Action<int, FitOutcome>? seeded = null, DoublingBins? bins = null)
  {
    var full = ReadOff(decay, tail, tailStart, bounds, pieces, tails, options, ct, bins);
    var (_, theta) = full.SeedFromReadOff(tail, tailStart, pieces, seeded);
    return Freed(full, theta, bounds.Count);
  }

  /// <summary>
  /// The IRF guessed from the tail fit <paramref name="tail"/> that starts at <paramref name="tailStart"/>, without fitting
  /// the decay.
  /// </summary>
  public static GaussIrf GuessIrf(
    ReadOnlySpan<int> decay, ReadOnlySpan<double> tail, int tailStart, Bounds bounds, int pieces = 3,
    LevenbergMarquardtOptions? options = null, CancellationToken ct = default)
    => ReadOff(decay, tail, tailStart, bounds, pieces, double.PositiveInfinity, options, ct, null).Guess(tail, tailStart, pieces);

  /// <summary>
  /// The checks that <see cref="FitIrf"/> and <see cref="GuessIrf"/> share, and the full window they work on.
  /// </summary>
  private static GaussIrfFullWindow ReadOff(
    ReadOnlySpan<int> decay, ReadOnlySpan<double> tail, int tailStart, Bounds bounds, int pieces, double tails,
    LevenbergMarquardtOptions? options, CancellationToken ct, DoublingBins? bins)
  {
    ArgumentOutOfRangeException.ThrowIfLessThan(pieces, 1);
    if (!(tails > 0)) throw new ArgumentException("the tails' bound is not > 0", nameof(tails));
    ArgumentNullException.ThrowIfNull(bounds);
    int k = bounds.Count;
    // The tail must hold exactly 1 + 2K values. For K = 2 that is 5.
    if (k < 1 || tail.Length != 1 + 2 * k) throw new ArgumentException($"{tail.Length} values are not (β, A, τ) of {k} lifetimes", nameof(tail));

    foreach (double value in tail)
      if (!(value >= 0) || double.IsInfinity(value)) throw new ArgumentException($"a tail's value ({value}) is not finite and >= 0", nameof(tail));

    if ((uint)tailStart >= (uint)decay.Length) throw new ArgumentOutOfRangeException(nameof(tailStart), tailStart, "not a channel of the decay");

    var lifetimes = new double[k];
    for (int i = 0; i < k; i++)
      lifetimes[i] = Math.Clamp(tail[1 + k + i], bounds.Lower[i], bounds.Upper[i]);
    Check(decay, lifetimes, bounds);

    // The full fit frees the IRF as well, so the minimum channel count includes the IRF's
    // parameter count.
    int minimum = GaussIrf.ParameterCount(pieces) + 2 + 2 * k;
    if (decay.Length < minimum) throw new ArgumentException($"{decay.Length} channels for {minimum} parameters", nameof(decay));
    Check(bins, decay.Length, minimum);

    return new GaussIrfFullWindow(decay.ToArray(), k, bounds, tails, options, ct, bins);
  }

  /// <summary>The freeing finish of <see cref="FitIrf"/>: the freed fit of one seed.</summary>
  private static GaussIrfDecayFitResult Freed(GaussIrfFullWindow full, double[] theta, int k)
  {
    // The seed is laid out as (IRF, δ, τ_1..τ_K). This line recovers the piece count from that
    // layout.
    int pieces = (theta.Length - k) / 4;
    int d = GaussIrf.ParameterCount(pieces);
    var outcome = full.Fit(pieces, theta, true, true);
    var (estimate, freed, covariance) = full.Solve(pieces, theta);

    int inner = 1 + k;
    var folded = new double[inner + 1 + k];
    var freedTheta = new double[inner + 1 + k];
    estimate.CopyTo(folded, 0);
    // The lifetimes are written after the amplitudes and the shift slot. The shift slot inner is
    // filled by estimate.
    theta.AsSpan(d + 1).CopyTo(folded.AsSpan(inner + 1));
    freed.AsSpan(0, inner).CopyTo(freedTheta);
    freed.AsSpan(inner + d).CopyTo(freedTheta.AsSpan(inner));

    var irf = new GaussIrf(theta.AsSpan(0, d));
    double deviance = full.Binned ? Deviance(full.Decay, irf, folded) : 2 * outcome.FinalCost;
    return Sorted(outcome, irf, folded, freedTheta, covariance, d, deviance);
  }

  /// <summary>
  /// The box the shift is fitted in when none is given: <see cref="ShiftReach"/> breadths on either side of
  /// <paramref name="shift"/>, the breadth being that of the heaviest piece.
  /// </summary>
  public static Bounds ShiftBounds(GaussIrf irf, double shift = 0)
  {
    ArgumentNullException.ThrowIfNull(irf);
    if (!double.IsFinite(shift)) throw new ArgumentException("the shift is not finite", nameof(shift));

    int heaviest = 0;
    // On a tie in weight, the earliest piece is kept.
    for (int piece = 1; piece < irf.Pieces; piece++)
      if (irf.Weight(piece) > irf.Weight(heaviest)) heaviest = piece;

    // For example, a breadth of 0.2 gives a reach of 1.0, so the box is the shift ± 1.0.
    double reach = ShiftReach * irf.Sigma(heaviest);
    double lower = shift - reach, upper = shift + reach;
    return new Bounds(new ReadOnlySpan<double>(in lower), new ReadOnlySpan<double>(in upper));
  }

  /// <summary>
  /// The model curve over <paramref name="irf"/> for <paramref name="parameters"/> laid out as
  /// <c>(β, A_1..A_K, δ, τ_1..τ_K)</c>, one value per channel of <paramref name="decay"/>.
  /// </summary>
  public static void Model(GaussIrf irf, ReadOnlySpan<double> parameters, Span<double> decay)
  {
    ArgumentNullException.ThrowIfNull(irf);
    int lifetimes = (parameters.Length - 2) / 2;
    if (lifetimes < 1 || parameters.Length != 2 + 2 * lifetimes)
      throw new ArgumentException("not (β, A_1..A_K, δ, τ_1..τ_K)", nameof(parameters));
    if (decay.Length == 0) throw new ArgumentException("no channels to fill", nameof(decay));

    var basis = Basis(irf, parameters[1 + lifetimes], parameters[(2 + lifetimes)..], decay.Length);
    StoredBasis.Curve(parameters[0], parameters.Slice(1, lifetimes), basis, decay);
  }

  /// <summary>
  /// The lifetime basis alone: a <c>K × channels</c> array whose row <c>k</c> is the IRF, displaced by
  /// <paramref name="shift"/>, convolved with the decay of lifetime <c>τ_k</c>. <paramref name="lifetimes"/> have to be
  /// distinct.
  /// </summary>
  public static ReadOnlySpan2D<double> Basis(GaussIrf irf, double shift, ReadOnlySpan<double> lifetimes, int channels)
  {
    if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0");
    return Basis(irf, shift, lifetimes, k => new GaussIrfShapes(channels, irf.Pieces, k, false));
  }

  /// <summary>
  /// <see cref="Basis(GaussIrf, double, ReadOnlySpan{double}, int)"/> over the bins of <paramref name="bins"/>.
  /// </summary>
  public static ReadOnlySpan2D<double> Basis(GaussIrf irf, double shift, ReadOnlySpan<double> lifetimes, DoublingBins bins)
  {
    ArgumentNullException.ThrowIfNull(bins);
    return Basis(irf, shift, lifetimes, k => new GaussIrfShapes(bins, irf.Pieces, k, false));
  }

  /// <summary>The basis that both overloads share, on the shape frame made by <paramref name="over"/>.</summary>
  private static ReadOnlySpan2D<double> Basis(GaussIrf irf, double shift, ReadOnlySpan<double> lifetimes, Func<int, GaussIrfShapes> over)
  {
    ArgumentNullException.ThrowIfNull(irf);
    int k = lifetimes.Length;
    if (k < 1) throw new ArgumentException("no lifetimes", nameof(lifetimes));
    if (!double.IsFinite(shift)) throw new ArgumentException("the shift is not finite", nameof(shift));
    DecayComponents.CheckDistinct(lifetimes);

    int d = GaussIrf.ParameterCount(irf.Pieces);
    var shapes = over(k);
    var parameters = new double[d + 1 + k];
    irf.Parameters.CopyTo(parameters);
    parameters[d] = shift;
    lifetimes.CopyTo(parameters.AsSpan(d + 1));

    int columns = shapes.Bins;
    var basis = new double[k * columns].AsSpan().AsSpan2D(k, columns);
    shapes.Evaluate(parameters, basis);

    return basis;
  }

  /// <summary>The shape frame that the fit reuses, kept while the layout it was made for repeats.</summary>
  private GaussIrfShapes Shapes(int channels, DoublingBins? bins, int pieces, int lifetimes, bool background)
    => _shapes is { } shapes && shapes.Channels == channels && ReferenceEquals(shapes.Layout, bins)
            && shapes.Pieces == pieces && shapes.Lifetimes == lifetimes && shapes.Background == background
      ? shapes
      : _shapes = bins is null
        ? new GaussIrfShapes(channels, pieces, lifetimes, background)
        : new GaussIrfShapes(bins, pieces, lifetimes, background);

  /// <summary>The options, with the function tolerance scaled by channels per bin when <see cref="DoublingBins"/> are used.</summary>
  internal static LevenbergMarquardtOptions? Over(DoublingBins? bins, LevenbergMarquardtOptions? options)
    => bins is null ? options : (options ?? LevenbergMarquardtOptions.Default)
      with { FunctionTolerance = (options ?? LevenbergMarquardtOptions.Default).FunctionTolerance * bins.Channels / bins.Count };

  /// <summary>The number of observations the fit uses: the layout's bins, or the channels themselves when there is no layout.</summary>
  private static int Check(DoublingBins? bins, int channels, int parameters)
  {
    if (bins is null) return channels;
    if (bins.Channels != channels) throw new ArgumentException($"a layout of {bins.Channels} channels for {channels}", nameof(bins));
    if (bins.Count < parameters) throw new ArgumentException($"{bins.Count} bins for {parameters} parameters", nameof(bins));
    return bins.Count;
  }

  private static int Check(ReadOnlySpan<int> decay, GaussIrf irf, ReadOnlySpan<double> guess, Bounds bounds, double shift)
  {
    ArgumentNullException.ThrowIfNull(irf);
    int k = Check(decay, guess, bounds);
    if (!double.IsFinite(shift)) throw new ArgumentException("the shift is not finite", nameof(shift));
    // The decay needs at least 2 + 2K channels, one for each parameter of (β, A, δ, τ).
    if (decay.Length < 2 + 2 * k) throw new ArgumentException($"{decay.Length} channels for {2 + 2 * k} parameters", nameof(decay));
    return k;
  }

  private static int Check(ReadOnlySpan<int> decay, ReadOnlySpan<double> guess, Bounds bounds)
  {
    ArgumentNullException.ThrowIfNull(bounds);
    if (decay.Length == 0) throw new ArgumentException("no decay channels", nameof(decay));

    bool any = false;
    foreach (int count in decay)
    {
      if (count < 0) throw new ArgumentException("a count is negative", nameof(decay));
      any |= count > 0;
    }

    // A decay that is all zeros is rejected, because no amplitude can be fitted to it.
    if (!any) throw new ArgumentException("no count", nameof(decay));
    return DecayComponents.Check(guess, bounds);
  }
}
