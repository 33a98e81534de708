using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>
/// One instrument response of Gaussian pieces fitted against one decay's full window.
/// The run starts from a response read off the decay's tail, or from a single peak when
/// nothing can be read. It then adds one piece at a time where the fit still leaves counts
/// unexplained.
/// </summary>
internal sealed class GaussIrfFullWindow
{
    private readonly int[] _decay;
    private readonly int _components;
    private readonly Bounds _box;
    private readonly double _tails;
    private readonly LevenbergMarquardtOptions _options;
    private readonly CancellationToken _ct;
    private readonly DoublingBins? _bins;

    private GaussIrfShapes? _shapes;
    private GaussIrfShapes? _unitShapes;
    private VariableProjection? _projection;
    private VariableProjection? _unit;
    private PieceBox? _pieces;

    public GaussIrfFullWindow(int[] decay, int lifetimes, Bounds box, double tails,
        LevenbergMarquardtOptions options, CancellationToken ct, DoublingBins? bins = null)
    {
        _decay = decay;
        _components = lifetimes;
        _box = box;
        _tails = tails;
        _options = options;
        _ct = ct;
        _bins = bins;
    }

    /// <summary>The decay's counts.</summary>
    public ReadOnlySpan<int> Decay => _decay;

    /// <summary>Whether the window carries a bin set.</summary>
    public bool Binned => _bins != null;

    /// <summary>
    /// Walks the window from its read-off towards the requested number of pieces. Each
    /// step adds one piece seeded from the worst of the previous fit. The walk stops when
    /// a fit fails or no piece is worth adding. Every fit is reported through the seam.
    /// </summary>
    public (FitOutcome outcome, double[] theta) SeedFromReadOff(
        ReadOnlySpan<double> tail, int tailStart, int pieces, Action<int, FitOutcome>? seeded)
    {
        // The lifetimes start at the tail's, clamped into the box.
        var M = _components;
        var guess = new double[M];
        for (var k = 0; k < M; k++)
        {
            guess[k] = Math.Clamp(tail[1 + M + k], _box.Lower[k], _box.Upper[k]);
        }

        // Without a read-off a single peak seeds the run.
        var read = ReadOff(tail, tailStart, pieces, seeded);
        // The state is the instrument's parameters, one shift slot starting at zero, then the
        // lifetimes; the ordering matches what Fit and Next index into.
        double[] state = [.. (read ?? Peak()).Parameters, 0, .. guess];
        // Each piece adds four parameters. This count relies on the instrument's parameter count
        // plus the shift slot being a multiple of four.
        var count = (state.Length - M) / 4;
        // Only the instrument's pieces are freed here. The shift and lifetimes stay pinned at
        // their start values because taus is false.
        var outcome = Fit(count, state, free: true, taus: false);
        if (read == null)
        {
            // When the tail could be read, ReadOff has already reported its fits through the seam,
            // so only the single-peak start is reported here, as piece one.
            seeded?.Invoke(1, outcome);
        }

        while (true)
        {
            // A failed fit ends the walk. The returned state is then the failed fit's and is not
            // rolled back to the last good one.
            if (count >= pieces || outcome.Termination == Termination.Failure)
            {
                break;
            }

            var next = Next(count, state);
            if (next == null)
            {
                break;
            }

            state = next;
            outcome = Fit(++count, state, free: true, taus: false);
            if (seeded != null)
            {
                seeded(count, outcome);
            }
        }

        return (outcome, state);
    }

    /// <summary>
    /// The instrument read off the tail without reporting any fit, or a single peak when
    /// nothing can be read.
    /// </summary>
    public GaussIrf Guess(ReadOnlySpan<double> tail, int tailStart, int pieces)
    {
        return ReadOff(tail, tailStart, pieces, null) ?? Peak();
    }

    private GaussIrf Peak()
    {
        var peak = GaussianFit.Guess(_decay);
        // The peak's spread is shrunk to 0.7 and kept at least half a channel, and the piece is
        // moved one spread earlier than the peak. For example, a peak spread of 2 gives sigma 1.4
        // with mu at the peak minus 1.4.
        var sigma = Math.Max(0.5, 0.7 * peak.Sigma);

        // The box for later pieces uses the unshrunk spread, again floored at half a channel.
        _pieces = new PieceBox(peak.Mu, Math.Max(0.5, peak.Sigma));
        return new GaussIrf([peak.Mu - sigma, sigma, Math.Min(sigma, _tails)]);
    }

    /// <summary>
    /// Reads the instrument off the decay. The tail's amplitudes are merged per lifetime
    /// and normalized to masses, and the net curve they leave is handed to the curve seed
    /// to place pieces on. Returns null when nothing can be read.
    /// </summary>
    private GaussIrf? ReadOff(ReadOnlySpan<double> tail, int tailStart, int pieces, Action<int, FitOutcome>? seeded)
    {
        var M = _components;
        var channels = _decay.Length;

        var earliest = 0;
        // This finds the first channel holding the maximum count. Ties keep the earlier channel
        // because the comparison is strict.
        for (var k = 1; k < channels; k++)
        {
            if (_decay[k] > _decay[earliest])
            {
                earliest = k;
            }
        }

        var lifetimes = new List<double>();
        var amplitudes = new List<double>();
        for (var k = 0; k < M; k++)
        {
            var amplitude = tail[1 + k];
            var lifetime = tail[1 + M + k];
            // Components with no positive amplitude carry no mass and are dropped before merging.
            if (amplitude <= 0)
            {
                continue;
            }

            // Lifetimes that compare exactly equal are merged by summing their amplitudes, so each
            // lifetime enters the read-off once.
            var at = lifetimes.IndexOf(lifetime);
            if (at < 0)
            {
                lifetimes.Add(lifetime);
                amplitudes.Add(amplitude);
                continue;
            }

            amplitudes[at] += amplitude;
        }

        if (lifetimes.Count == 0)
        {
            return null;
        }

        // Two passes: the first normalizes at the decay's peak channel, the second by the
        // moments of the first read.
        var masses = new double[lifetimes.Count];
        var curve = new double[channels - 1];
        var where = new double[channels - 1];

        GaussIrf? read = null;
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 0; i < masses.Length; i++)
            {
                // The first pass divides by the exponential's growth from the tail start back to
                // the peak channel's centre. For example, with the peak at 10, the tail at 30 and
                // a lifetime of 5, the factor is exp(-3.9). Later passes use the previous read's
                // moment instead.
                var factor = read?.Moment(lifetimes[i], tailStart) ?? Math.Exp((earliest + 0.5 - tailStart) / lifetimes[i]);
                masses[i] = amplitudes[i] / factor;
                // A zero, negative, NaN or infinite mass makes the read-off fail as a whole.
                if (!(masses[i] > 0) || double.IsInfinity(masses[i]))
                {
                    return null;
                }
            }

            IrfReadOff.FromDecay(_decay, tail[0], masses, lifetimes.ToArray(), curve, where);

            // The first pass places one piece; the second places all of them and reports
            // through the seam.
            var seed = pass == 0
                ? IrfCurveSeed.Place(curve, where, 1, _options, _ct, null)
                : IrfCurveSeed.Place(curve, where, pieces, _options, _ct, seeded);
            // If the curve seed cannot place anything, the read-off fails even after a successful
            // first pass.
            if (seed is not (var place, var pinned))
            {
                return null;
            }

            (read, _pieces) = (place, pinned);
        }

        return read;
    }

    /// <summary>
    /// The start for one more Gaussian: the loss between the decay and the current fit,
    /// scanned for its best box inside the pieces' clearance. Returns null when no box is
    /// worth a piece.
    /// </summary>
    private double[]? Next(int pieces, double[] theta)
    {
        var channels = _decay.Length;
        var M = _components;
        var has = GaussIrf.ParameterCount(pieces);

        var curve = new double[channels];
        Expected(pieces, theta, curve);

        var loss = new double[channels];
        for (var i = 0; i < channels; i++)
        {
            loss[i] = _decay[i] - curve[i];
        }

        // Without a placed box the scan covers the whole window.
        var box = _pieces ?? new PieceBox(0.5 * channels, double.PositiveInfinity);

        // Boxes whose score falls below 5 are not worth a piece, and the walk stops. The scan
        // width is twice the widest allowed spread, capped at 512 channels.
        if (BoxScan.Best(loss, curve, box.First - 0.5, box.Last - 0.5, (int)Math.Min(BoxScan.Widest, 2.0 * box.Widest),
                out var mu0, out var width, out var amplitude) < IrfCurveSeed.Significant)
        {
            return null;
        }

        var irf = new GaussIrf(theta.AsSpan(0, has));
        var grown = pieces + 1;
        var next = new double[GaussIrf.ParameterCount(grown) + 1 + M];

        // The previous pieces keep their values.
        for (var i = 0; i < pieces; i++)
        {
            next[GaussIrf.MuAt(grown, i)] = irf.Mu(i);
            next[GaussIrf.SigmaAt(grown, i)] = irf.Sigma(i);
            next[GaussIrf.TauAt(grown, i)] = irf.Tau(i);
            if (i > 0)
            {
                next[GaussIrf.WeightAt(grown, i)] = irf.Weight(i);
            }
        }

        // The new piece is half the box wide, held between half a channel and the widest
        // spread the box allows, and sits centred in the box.
        var sigma = Math.Clamp(0.5 * width, 0.5, box.Widest);

        // Centring the Gaussian in the box puts mu at the box start plus half the width minus half
        // sigma. For example, a box from 20 of width 6 gives sigma 3 and mu 21.5.
        next[GaussIrf.MuAt(grown, pieces)] = mu0 + 0.5 * width - 0.5 * sigma;
        next[GaussIrf.SigmaAt(grown, pieces)] = sigma;

        // Its lifetime is no longer than its spread or half the tails; its weight follows
        // the box's amplitude relative to the current fit's.
        next[GaussIrf.TauAt(grown, pieces)] = Math.Min(sigma, 0.5 * _tails);
        // The weight is scaled against the current fit's summed amplitudes beyond the first and
        // floored at 1e-4, so the new piece never starts at zero weight.
        next[GaussIrf.WeightAt(grown, pieces)] = Math.Max(1e-4, amplitude * irf.TotalWeight / Amplitude(pieces, theta));

        // The shift and lifetimes follow the grown instrument block unchanged.
        theta.AsSpan(has).CopyTo(next.AsSpan(GaussIrf.ParameterCount(grown)));
        return next;
    }

    public FitOutcome Fit(int pieces, Span<double> theta, bool free, bool taus)
    {
        var has = GaussIrf.ParameterCount(pieces);
        var M = _components;
        var lower = new double[has + 1 + M];
        var upper = new double[has + 1 + M];
        // The bounds start pinned to theta, so any parameter left unfreed below stays fixed. When
        // free is false, the whole instrument stays fixed.
        theta[..(has + 1)].CopyTo(lower);
        theta[..(has + 1)].CopyTo(upper);

        for (var i = 0; i < pieces; i++)
        {
            if (free)
            {
                var all = i == 0
                    ? new[] { GaussIrf.MuAt(pieces, i), GaussIrf.SigmaAt(pieces, i), GaussIrf.TauAt(pieces, i) }
                    : new[] { GaussIrf.MuAt(pieces, i), GaussIrf.SigmaAt(pieces, i), GaussIrf.TauAt(pieces, i), GaussIrf.WeightAt(pieces, i) };
                foreach (var k in all)
                {
                    // Positions are unbounded below and other parameters are held non-negative.
                    // The first piece has no weight, since its weight is the reference for the
                    // others.
                    lower[k] = k == all[0] ? double.NegativeInfinity : 0;
                    upper[k] = double.PositiveInfinity;
                }

                // A piece's lifetime stays between a small floor and the tails.
                lower[all[2]] = 1e-3;
                upper[all[2]] = Math.Max(_tails, 1e-3);

                // A placed box holds a later piece's position inside it and caps its spread; the first
                // piece, whose box it is, stays free, so a box from a noisy peak cannot cage the response.
                if (i > 0 && _pieces is { } box)
                {
                    (lower[all[0]], upper[all[0]]) = (box.First, box.Last);
                    upper[all[1]] = box.Widest;
                }
            }
        }

        for (var i = 0; i < M; i++)
        {
            // Without taus, the lifetimes are pinned to their current values. Otherwise they move
            // within the window's box.
            lower[has + 1 + i] = taus ? _box.Lower[i] : theta[has + 1 + i];
            upper[has + 1 + i] = taus ? _box.Upper[i] : theta[has + 1 + i];
        }

        var model = Projection(pieces);
        var bounds = new Bounds(lower, upper);
        return LevenbergMarquardt.Minimize(model, theta, bounds, GaussIrfDecayFit.Over(_bins, _options), _ct);
    }

    public void Expected(int pieces, double[] theta, Span<double> g)
    {
        var model = Unit(pieces);
        // Evaluating needs a residual buffer of the decay's length. Only the model's expected
        // curve and amplitudes are read afterwards.
        model.Evaluate(theta, new double[_decay.Length]);
        model.Expected.CopyTo(g);
    }

    public double Amplitude(int pieces, double[] theta)
    {
        var model = Unit(pieces);
        model.Evaluate(theta, new double[_decay.Length]);
        var amplitudes = model.Amplitudes;
        // Slot zero is skipped; the rest are the exponentials' amplitudes.
        return amplitudes[1..].ToArray().Sum();
    }

    public (double[] amplitudes, double[] error, double[] covariance) Solve(int pieces, double[] theta)
    {
        var vp = Projection(pieces);
        vp.Evaluate(theta, new double[vp.Residuals]);
        var has = GaussIrf.ParameterCount(pieces);
        var M = _components;
        // The coordinates are: background, M amplitudes, instrument parameters, the shift, and M
        // lifetimes.
        var N = 1 + M + has + 1 + M;
        const double epsilon = 1e-14;
        var fisher = new double[N * N].AsSpan().AsSpan2D(N, N);
        vp.Fisher(fisher);

        // The shift's coordinate: after the background, the amplitudes and the
        // instrument's parameters.
        var held = new bool[N];
        // Only the shift is marked held, as the fit holds it, so its error and covariances are
        // left out as NaN.
        held[1 + M + has] = true;

        // The errors and covariance follow from the information matrix.
        var error = new double[N];
        Covariance.ErrorsFromInformation(fisher, held, error, epsilon);

        var covariance = new double[N * N];
        Covariance.FromInformation(fisher, held, covariance.AsSpan().AsSpan2D(N, N), epsilon);
        return (vp.Amplitudes.ToArray(), error, covariance);
    }

    // With a bin set the counts are rebinned onto it and the shapes built for its windows.
    private VariableProjection Projection(int pieces)
    {
        if (_bins == null)
        {
            return Unit(pieces);
        }

        // The model is rebuilt only when the piece count changes. The rebinned counts are taken
        // from the decay each time it is rebuilt.
        if (_shapes is not { } shapes || shapes.Pieces != pieces)
        {
            var counts = new int[_bins.Count];
            _bins.Rebin(_decay, counts);
            _shapes = new GaussIrfShapes(_bins, pieces, _components, true);
            _projection = new VariableProjection(_shapes, counts);
        }

        return _projection!;
    }

    private VariableProjection Unit(int pieces)
    {
        // This unit model keeps the full channel grid even when a bin set exists, so the loss in
        // Next lines up channel by channel with the decay.
        if (_unitShapes is not { } shapes || shapes.Pieces != pieces)
        {
            _unitShapes = new GaussIrfShapes(_decay.Length, pieces, _components, true);
            _unit = new VariableProjection(_unitShapes, _decay);
        }

        return _unit!;
    }
}
