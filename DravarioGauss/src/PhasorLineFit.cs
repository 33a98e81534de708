using Dravario.Runtime;

namespace Dravario.Gauss;

/// <summary>The two lifetimes a phasor cloud's line meets the universal circle at, with their errors and the fit's chi-square.</summary>
public sealed class PhasorLineFitResult
{
    private readonly double[] _lifetimes, _errors;

    internal PhasorLineFitResult(FitOutcome outcome, double[] lifetimes, double[] errors, double chiSquare, int points)
    {
        Outcome = outcome;
        _lifetimes = lifetimes;
        _errors = errors;
        ChiSquare = chiSquare;
        Points = points;
    }

    internal FitOutcome Outcome { get; }

    /// <summary>How the fit stopped.</summary>
    public Termination Termination => Outcome.Termination;

    /// <summary>Lifetime <paramref name="k"/> (0 the shorter, 1 the longer).</summary>
    public double Lifetime(int k) => _lifetimes[DecayComponents.Component(k, 2)];

    /// <summary>The standard error of lifetime <paramref name="k"/>.</summary>
    public double LifetimeError(int k) => _errors[DecayComponents.Component(k, 2)];

    /// <summary>The sum of the squared distances of the points from the line, each over its spread across the line.</summary>
    public double ChiSquare { get; }

    /// <summary>The points fitted.</summary>
    public int Points { get; }
}

/// <summary>
/// A two-lifetime line through a phasor cloud: the chord of the universal circle between the phasors of its two
/// lifetimes, fitted to the points' distances from it.
/// </summary>
public static class PhasorLineFit
{
    /// <summary>
    /// Where the cloud's principal axis meets the universal circle, as lifetimes, the shorter first.
    /// </summary>
    /// <exception cref="ArgumentException">Fewer than two finite points, no spread, or an axis that misses the circle.</exception>
    public static (double, double) Guess(Phasor[] cloud, double omega)
    {
        var (g, s, _) = Points(cloud, omega);
        int n = g.Length;
        double mg = 0, ms = 0;
        for (int i = 0; i < n; i++) { mg += g[i]; ms += s[i]; }
        mg /= n;
        ms /= n;
        double xx = 0, yy = 0, xy = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = g[i] - mg, dy = s[i] - ms;
            xx += dx * dx;
            yy += dy * dy;
            xy += dx * dy;
        }
        if (!(xx + yy > 0)) throw new ArgumentException("the cloud has no spread to set a line by", nameof(cloud));
        // The principal axis of the scatter.
        double angle = 0.5 * Math.Atan2(2 * xy, xx - yy), ux = Math.Cos(angle), uy = Math.Sin(angle);
        // |c + t u − (½, 0)|² = ¼ with |u| = 1: t² + 2 b t + c₀ = 0.
        double cx = mg - 0.5, b = cx * ux + ms * uy, c0 = cx * cx + ms * ms - 0.25, disc = b * b - c0;
        if (!(disc > 0)) throw new ArgumentException("the cloud's line misses the universal circle", nameof(cloud));
        double root = Math.Sqrt(disc), t1 = -b - root, t2 = -b + root;
        double a1 = Lifetime(mg + t1 * ux, ms + t1 * uy, omega), a2 = Lifetime(mg + t2 * ux, ms + t2 * uy, omega);
        return a1 <= a2 ? (a1, a2) : (a2, a1);
    }

    /// <summary>
    /// The line fitted from the lifetimes <paramref name="tau1"/> and <paramref name="tau2"/>: each point's residual its
    /// distance from the chord over its spread across it, where every point carries one; plain distances otherwise.
    /// </summary>
    /// <exception cref="ArgumentException">Too few finite points, or the two lifetimes coincide.</exception>
    public static PhasorLineFitResult Fit(Phasor[] cloud, double omega, double tau1, double tau2,
        LevenbergMarquardtOptions? options, CancellationToken ct)
    {
        var (g, s, spread) = Points(cloud, omega);
        if (!(tau1 > 0) || !(tau2 > 0) || !double.IsFinite(tau1) || !double.IsFinite(tau2))
            throw new ArgumentException($"the lifetimes ({tau1}, {tau2}) are not finite and > 0", nameof(tau1));
        if (tau1 == tau2) throw new ArgumentException("the two lifetimes coincide, so they set no line", nameof(tau2));
        var chord = new Chord(g, s, spread, omega);
        Span<double> p = stackalloc double[] { tau1, tau2 };
        Span<double> e = stackalloc double[2];
        var box = new Bounds([0, 0], [double.PositiveInfinity, double.PositiveInfinity]);
        var fit = ModelFit.Fit(chord, p, e, box, options, ct);
        double chi = 2 * fit.Outcome.FinalCost;
        double[] lifetimes = [p[0], p[1]], errors = [e[0], e[1]];
        if (lifetimes[0] > lifetimes[1])
        {
            Array.Reverse(lifetimes);
            Array.Reverse(errors);
        }
        return new PhasorLineFitResult(fit.Outcome, lifetimes, errors, chi, g.Length);
    }

    /// <summary>The finite points of the cloud, with each one's covariance where all of them carry one.</summary>
    private static (double[] G, double[] S, double[]? Spread) Points(Phasor[] cloud, double omega)
    {
        ArgumentNullException.ThrowIfNull(cloud);
        if (!(omega > 0) || double.IsInfinity(omega)) throw new ArgumentException($"ω ({omega}) is not finite and > 0", nameof(omega));
        var g = new List<double>();
        var s = new List<double>();
        var spread = new List<double>();
        bool all = true;
        foreach (var p in cloud)
        {
            if (!double.IsFinite(p.G) || !double.IsFinite(p.S)) continue;
            g.Add(p.G);
            s.Add(p.S);
            // A point without variances (a mean, say) makes the fit weigh every point alike.
            var (gg, ss, gs) = p.Spread;
            all &= gg > 0 && ss > 0 && double.IsFinite(gs);
            spread.Add(gg);
            spread.Add(ss);
            spread.Add(gs);
        }
        if (g.Count < 2) throw new ArgumentException($"{g.Count} finite points set no line", nameof(cloud));
        return ([.. g], [.. s], all ? [.. spread] : null);
    }

    /// <summary>The lifetime of a point on the universal circle, from its phase.</summary>
    private static double Lifetime(double g, double s, double omega) => Math.Max(0, s / (g * omega));

    /// <summary>The points' distances from the chord between two lifetimes, as residuals.</summary>
    private sealed class Chord(double[] g, double[] s, double[]? spread, double omega) : IDeviance
    {
        private double[] _r = [], _plus = [], _minus = [];

        public int Parameters => 2;
        public int Residuals => g.Length;
        public int Observations => g.Length;
        public bool KnownDispersion => spread is not null;

        public void Evaluate(ReadOnlySpan<double> x, Span<double> r)
        {
            if (!(x[0] > 0) || !(x[1] > 0) || x[0] == x[1]) { r.Fill(double.NaN); return; }
            double w0 = omega * x[0], w1 = omega * x[1];
            double g0 = 1 / (1 + w0 * w0), s0 = w0 * g0, g1 = 1 / (1 + w1 * w1), s1 = w1 * g1;
            double dx = g1 - g0, dy = s1 - s0, length = Math.Sqrt(dx * dx + dy * dy);
            if (!(length > 0)) { r.Fill(double.NaN); return; }
            // The unit normal of the chord.
            double nx = -dy / length, ny = dx / length;
            double across = spread is null ? 1 : 0;
            for (int i = 0; i < r.Length; i++)
            {
                double d = (g[i] - g0) * nx + (s[i] - s0) * ny;
                if (spread is not null)
                {
                    double gg = spread[3 * i], ss = spread[3 * i + 1], gs = spread[3 * i + 2];
                    across = Math.Sqrt(Math.Max(1e-300, nx * nx * gg + 2 * nx * ny * gs + ny * ny * ss));
                }
                r[i] = d / across;
            }
        }

        /// <summary>The Jacobian by central differences, each lifetime stepped by a relative 1e-6.</summary>
        public void Evaluate(ReadOnlySpan<double> x, Span<double> r, Span2D<double> j)
        {
            Evaluate(x, r);
            int n = r.Length;
            Buffers.Grow(ref _plus, n);
            Buffers.Grow(ref _minus, n);
            Span<double> at = stackalloc double[2];
            for (int k = 0; k < 2; k++)
            {
                x.CopyTo(at);
                double h = 1e-6 * Math.Abs(x[k]);
                at[k] = x[k] + h;
                Evaluate(at, _plus.AsSpan(0, n));
                at[k] = x[k] - h;
                Evaluate(at, _minus.AsSpan(0, n));
                for (int i = 0; i < n; i++) j[k, i] = (_plus[i] - _minus[i]) / (2 * h);
            }
        }

        public void Fisher(ReadOnlySpan<double> x, Span2D<double> information)
        {
            int n = Residuals;
            Buffers.Grow(ref _r, n);
            var jacobian = new double[2 * n];
            var jj = jacobian.AsSpan().AsSpan2D(2, n);
            Evaluate(x, _r.AsSpan(0, n), jj);
            Runtime.Numerics.MathX.NormalMatrix(jj, default, information);
        }
    }
}
