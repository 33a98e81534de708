using System;
using Dravario.Runtime;
using Dravario.Runtime.Histogram;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// An instrument response of weighted pieces, each with its own <c>μ</c>, <c>σ</c> and <c>τ</c>;
/// piece 0 has weight 1.
/// </summary>
public sealed class GaussIrf {
    public const double TailFloor = 0.001;

    private readonly double[] _x;

    public GaussIrf(ReadOnlySpan<double> parameters) {
        int n = parameters.Length;
        // Each piece has μ, σ and τ, plus a weight for every piece but the first: 4·pieces − 1
        // values, so 3, 7, 11, and so on.
        if (n < 3 || (n + 1) % 4 != 0) throw new ArgumentException($"{n} values are no pieces' (μ, σ, τ) and weights", nameof(parameters));
        Pieces = (n + 1) / 4;
        for (int j = 0; j < Pieces; j++) {
            double mu = parameters[MuAt(Pieces, j)], sigma = parameters[SigmaAt(Pieces, j)], tau = parameters[TauAt(Pieces, j)];
            if (!double.IsFinite(mu)) throw new ArgumentException($"μ{j} ({mu}) is not finite", nameof(parameters));
            // The negated test also rejects NaN; the infinity check adds finiteness.
            if (!(sigma > 0) || double.IsInfinity(sigma)) throw new ArgumentException($"σ{j} ({sigma}) is not finite and > 0", nameof(parameters));
            if (!(tau > 0) || double.IsInfinity(tau)) throw new ArgumentException($"τ{j} ({tau}) is not finite and > 0", nameof(parameters));
            if (j != 0) {
                double w = parameters[WeightAt(Pieces, j)];
                if (!(w >= 0) || double.IsInfinity(w)) throw new ArgumentException($"w{j} ({w}) is not finite and >= 0", nameof(parameters));
            }
        }
        // A copy, so later changes to the caller's buffer do not reach this response.
        _x = parameters.ToArray();
    }

    /// <summary>The parameter count for <paramref name="pieces"/> pieces.</summary>
    public static int ParameterCount(int pieces) => 4 * pieces - 1;

    /// <summary><c>p[j]</c>.</summary>
    public static int MuAt(int pieces, int j) => j;
    /// <summary><c>p[pieces + j]</c>.</summary>
    public static int SigmaAt(int pieces, int j) => pieces + j;
    /// <summary><c>p[2·pieces + j]</c>.</summary>
    public static int TauAt(int pieces, int j) => 2 * pieces + j;
    /// <summary><c>p[3·pieces + j − 1]</c>, and 1 for <c>j = 0</c>.</summary>
    public static int WeightAt(int pieces, int j) => 3 * pieces + j - 1;

    public int Pieces { get; }

    public ReadOnlySpan<double> Parameters => _x;

    public double Mu(int j) => _x[MuAt(Pieces, Piece(j))];
    public double Sigma(int j) => _x[SigmaAt(Pieces, Piece(j))];
    public double Tau(int j) => _x[TauAt(Pieces, Piece(j))];

    /// <summary>1 for piece 0, <c>w[j]</c> for the rest.</summary>
    public double Weight(int j) => Piece(j) == 0 ? 1 : _x[WeightAt(Pieces, j)];

    /// <summary><c>1 + Σ j &gt; 0 w[j]</c>.</summary>
    public double TotalWeight {
        get {
            double total = 1;
            for (int j = 1; j < Pieces; j++) total += _x[WeightAt(Pieces, j)];
            return total;
        }
    }

    /// <summary>
    /// <c>Σ w·exp((μ − origin)/lifetime + ½(σ/lifetime)²) / (1 − τ/lifetime)</c> over <see cref="TotalWeight"/>;
    /// infinite once a <c>τ</c> reaches <paramref name="lifetime"/>.
    /// </summary>
    public double Moment(double lifetime, double origin = 0) {
        if (!(lifetime > 0) || double.IsInfinity(lifetime)) throw new ArgumentException($"the lifetime ({lifetime}) is not finite and > 0", nameof(lifetime));
        double sum = 0;
        for (int j = 0; j < Pieces; j++) {
            double tau = Tau(j), sigma = Sigma(j) / lifetime;
            // The term has a factor 1/(1 − τ/lifetime), which gives a pole at τ = lifetime, so the
            // result is reported as infinite.
            if (tau >= lifetime) return double.PositiveInfinity;
            sum += Weight(j) * Math.Exp((Mu(j) - origin) / lifetime + 0.5 * sigma * sigma) / (1 - tau / lifetime);
        }
        return sum / TotalWeight;
    }

    private int Piece(int j) {
        if ((uint)j >= (uint)Pieces) throw new ArgumentOutOfRangeException(nameof(j), j, $"not one of {Pieces} pieces");
        return j;
    }
}

/// <summary>
/// One Gaussian piece convolved with a decay: its edge values left and right of the switch point, in
/// tiers of 2, 5 or 8 values, and the channels' masses.
/// </summary>
internal readonly partial struct GaussIrfDecay {
    private readonly GaussIrfDecayLeft _left;
    private readonly GaussIrfDecayLeftFull _leftFull;
    private readonly GaussIrfDecayLeftSecond _leftSecond;
    private readonly GaussIrfDecayRight _right;
    private readonly GaussIrfDecayRightFull _rightFull;
    private readonly GaussIrfDecayRightSecond _rightSecond;
    private readonly double _tau, _start, _switch, _spent;

    public GaussIrfDecay(double mu, double sigma, double tau) {
        _left = new(mu, sigma, tau);
        _leftFull = new(mu, sigma, tau);
        _leftSecond = new(mu, sigma, tau);
        _right = new(mu, sigma, tau);
        _rightFull = new(mu, sigma, tau);
        _rightSecond = new(mu, sigma, tau);
        _tau = tau;
        // Below μ − 40σ the Gaussian's weight is negligible, and Edge returns fixed values there.
        _start = mu - 40 * sigma;
        // The switch point is μ + σ²/τ, the point where the left and right forms are exchanged.
        _switch = mu + sigma * sigma / tau;
        _spent = _switch + 9 * sigma;
    }

    /// <summary>Before <c>μ − 40σ</c>: a cleared <paramref name="r"/> with <c>r[1] = 1</c>.</summary>
    public void Edge(double t, Span<double> r) {
        if (t < _start) {
            r.Clear();
            r[1] = 1;
            return;
        }
        if (t <= _switch) {
            switch (r.Length) {
                case 2: _left.Eval(r, t); return;
                case 5: _leftFull.Eval(r, t); return;
                case 8: _leftSecond.Eval(r, t); return;
                default: throw Tier();
            }
        }
        switch (r.Length) {
            case 2: _right.Eval(r, t); return;
            case 5: _rightFull.Eval(r, t); return;
            case 8: _rightSecond.Eval(r, t); return;
            default: throw Tier();
        }
    }

    private static ArgumentException Tier() => new("r is 2, 5 or 8 long.");

    /// <summary>
    /// The mass between the edge values <paramref name="a"/> and <paramref name="b"/> around the
    /// cross-over at 0.5, never below zero.
    /// </summary>
    public static double Mass(ReadOnlySpan<double> a, ReadOnlySpan<double> b) {
        // Edge values at or below 0.5 are subtracted through r[0]; above it, through r[1], the
        // complement. The straddling case joins both as 1 − b[1] − a[0].
        double mass = b[0] <= 0.5 ? b[0] - a[0] : a[0] >= 0.5 ? a[1] - b[1] : 1 - b[1] - a[0];
        // Rounding across the two forms can give a small negative mass, so it is clamped to zero.
        return Math.Max(0, mass);
    }

    /// <summary>Every channel's mass and its derivatives, one bin per channel.</summary>
    public void Channels(Span<double> mass, Span2D<double> d) => Sweep(null, mass, d);

    /// <summary>As <see cref="Channels"/>, over the bins of a <c>DoublingBins</c> layout.</summary>
    public void Bins(DoublingBins bins, Span<double> mass, Span2D<double> d) {
        ArgumentNullException.ThrowIfNull(bins);
        if (mass.Length != bins.Count) throw new ArgumentException($"{mass.Length} masses for a layout of {bins.Count}", nameof(mass));
        Sweep(bins, mass, d);
    }

    // i for one bin each, the layout's edge otherwise.
    private static int At(DoublingBins? bins, int i) => bins is null ? i : bins.Edge(i);

    // exp(−w/τ) and the share of the tail's mass in a bin of width w.
    private (double Ratio, double Mass) Step(int w) {
        double sinh = Math.Sinh(0.5 * w / _tau);
        // 2·sinh(w/2τ)·exp(−w/2τ) = 1 − exp(−w/τ); when sinh overflows for very large w/τ, the
        // share is 1.
        return (Math.Exp(-w / _tau), double.IsFinite(sinh) ? 2 * sinh * Math.Exp(-0.5 * w / _tau) : 1);
    }

    /// <summary>
    /// Fills <paramref name="mass"/> from <paramref name="i"/> on with the tail: each bin is <c>q</c>
    /// times its width's share, and <c>q</c> falls by its width's ratio.
    /// </summary>
    private void Tail(DoublingBins? bins, int i, double q, Span<double> mass) {
        int held = 0;                          // the previous bin's width
        double ratio = 0, step = 0;
        for (; i < mass.Length; i++) {
            int w = bins?.Width(i) ?? 1;
            // The ratio and share are recomputed only when the width changes, since a DoublingBins
            // layout repeats each width across a run of bins.
            if (w != held) (ratio, step) = Step(held = w);
            mass[i] = q * step;
            q *= ratio;
        }
    }
}
