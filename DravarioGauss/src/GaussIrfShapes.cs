using Dravario.Runtime;
using Dravario.Runtime.Histogram;

namespace Dravario.Gauss;

/// <summary>
/// The additive shapes of a background-plus-exponentials model convolved with a
/// piecewise Gaussian response with tails: the background column, if it is free,
/// and one column per lifetime, a pure response standing for them where none is
/// free. With the adjoint it also gives the derivative of each shape against each
/// of its parameters, one row per pair in <see cref="Pairs"/>.
/// </summary>
public sealed class GaussIrfShapes : ISeparableModel
{
    /// <summary>
    /// The relative gap between a lifetime and a piece's tail below which the
    /// difference of the two decays is expanded instead of taken directly.
    /// </summary>
    public const double Near = 1e-3;

    /// <summary>
    /// The relative gap below which the derivatives against the mean and the
    /// width are averaged over both decays instead of differenced.
    /// </summary>
    public const double Inner = 1e-5;

    /// <summary>
    /// Slots of the derivative rows a sweep fills against a piece's mean, width and tail; only the
    /// first three are needed outside Near.
    /// </summary>
    private const int Gamma = 0, Gamma1 = 1, Gamma2 = 2;
    /// <summary>
    /// Slots of the six rows a sweep fills within Near: E0 to E2 match the first three, and E3 to
    /// E5 feed the expansion's second-order terms.
    /// </summary>
    private const int E0 = 0, E1 = 1, E2 = 2, E3 = 3, E4 = 4, E5 = 5;

    private readonly (int Shape, int Param)[] _pairs;
    private readonly double[] _r, _dr, _l, _dl, _phi, _rows;

    /// <inheritdoc cref="GaussIrfShapes(int,int,int,bool)"/>
    public GaussIrfShapes(DoublingBins bins, int pieces,
                          int lifetimes, bool background = true)
        : this(bins?.Channels ?? 1, pieces, lifetimes, background, bins)
    { ArgumentNullException.ThrowIfNull(bins); }

    /// <param name="channels">The width of the vector of exposures the shapes stack.</param>
    /// <param name="pieces">The number of pieces the response has at most.</param>
    /// <param name="lifetimes">The number of free lifetimes, zero holding them to the point.</param>
    /// <param name="background">Whether the background is free.</param>
    public GaussIrfShapes(int channels, int pieces, int lifetimes, bool background = true)
        : this(channels, pieces, lifetimes, background, null) { }

    private GaussIrfShapes(int channels, int pieces, int lifetimes,
                           bool background, DoublingBins? bins)
    {
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels), channels, "must be > 0");
        if (pieces < 1) throw new ArgumentOutOfRangeException(nameof(pieces), pieces, "must be > 0");
        if (lifetimes < 0) throw new ArgumentOutOfRangeException(nameof(lifetimes), lifetimes, "must be >= 0");
        Channels = channels;
        Layout = bins;
        Pieces = pieces;
        Lifetimes = lifetimes;
        Background = background;
        // The background takes shape 0 where it is free, so the components start at shape 1.
        int shape0 = background ? 1 : 0;
        int comps = Components, ppc = PairsPerComponent, bins2 = Bins;
        _pairs = new (int, int)[comps * ppc];
        for (int l = 0; l < comps; l++)
        {
            // Each component gets a row for all four parameters of every piece, the shift
            // included, whether or not that parameter moves it.
            for (int k = 0; k < 4 * pieces; k++)
                _pairs[l * ppc + k] = (shape0 + l, k);
            // All lifetimes share slot 4 * pieces within a component's rows, and component l's row
            // is keyed to lifetime l, so Pairs names the right parameter.
            if (lifetimes > 0)
                _pairs[l * ppc + 4 * pieces] = (shape0 + l, LifetimeAt(pieces, l));
        }
        _r = new double[bins2];
        _dr = new double[6 * bins2];
        _l = new double[bins2];
        _dl = new double[6 * bins2];
        _phi = new double[comps * bins2];
        _rows = new double[_pairs.Length * bins2];
    }

    /// <summary>The width of the vector the shapes stack, for propagation.</summary>
    public int Channels { get; }

    /// <summary>The bins the shapes are tabulated at, null where integer channels.</summary>
    public DoublingBins? Layout { get; }

    /// <summary>The number of pieces the response has at most.</summary>
    public int Pieces { get; }

    /// <summary>The number of free lifetimes.</summary>
    public int Lifetimes { get; }

    /// <summary>Whether the background is free.</summary>
    public bool Background { get; }

    /// <summary>One per lifetime, a single pure response where none is free.</summary>
    public int Components => Math.Max(1, Lifetimes);

    /// <summary>The background, if it is free, and the components.</summary>
    public int Shapes => (Background ? 1 : 0) + Components;

    /// <summary>Four per piece, and the lifetimes.</summary>
    public int Parameters => 4 * Pieces + Lifetimes;

    /// <summary>The bins the shapes are tabulated at, the width where integer channels.</summary>
    public int Bins => Layout?.Count ?? Channels;

    /// <summary>The shape and parameter each derivative row belongs to.</summary>
    public ReadOnlySpan<(int Shape, int Term)> Pairs => _pairs;

    /// <summary>The slot of the shift in the parameters.</summary>
    public static int ShiftAt(int pieces) => 4 * pieces - 1;

    /// <summary>The slot of the lifetime k, in the pair list and the differentials alike.</summary>
    public static int LifetimeAt(int pieces, int k) => 4 * pieces + k;

    private int PairsPerComponent => 4 * Pieces + (Lifetimes > 0 ? 1 : 0);

    /// <inheritdoc/>
    public void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives)
    {
        int n = Pieces, m = Lifetimes, bins = Bins, comps = Components;
        int pairs = _pairs.Length, off = Background ? 1 : 0;
        // An empty derivatives span turns the adjoint off, and sweeps then fill no derivative rows
        // outside Near.
        bool adjoint = derivatives.Rows > 0;
        if (theta.Length != Parameters || shapes.Rows != Shapes || shapes.Cols != bins
            || (adjoint && (derivatives.Rows != pairs || derivatives.Cols != bins)))
            throw new ArgumentException("Shapes differ.");

        // Out-of-range parameters give NaN shapes and derivatives in place of an exception, so a
        // fitter can reject the step.
        if (!Takes(theta))
        {
            for (int j = 0; j < bins; j++)
            {
                shapes.Col(j).Fill(double.NaN);
                if (adjoint) derivatives.Col(j).Fill(double.NaN);
            }
            return;
        }

        // The first piece's weight is one, and the rest are relative to it; with weights 0.5 and
        // 0.25 the total is 1.75, and the pieces take 1/1.75, 0.5/1.75 and 0.25/1.75.
        double total = 1.0;
        for (int k = 1; k < n; k++) total += theta[GaussIrf.WeightAt(n, k)];
        double shift = theta[ShiftAt(n)];
        var phi = MemoryExtensions.AsSpan(_phi, 0, comps * bins);
        phi.Clear();
        var rows = MemoryExtensions.AsSpan(_rows, 0, adjoint ? pairs * bins : 0);
        rows.Clear();
        var r = MemoryExtensions.AsSpan(_r, 0, bins);
        for (int k = 0; k < n; k++)
        {
            double mu = theta[GaussIrf.MuAt(n, k)] + shift;
            double sigma = theta[GaussIrf.SigmaAt(n, k)];
            double tau = theta[GaussIrf.TauAt(n, k)];
            double alpha = (k == 0 ? 1.0 : theta[GaussIrf.WeightAt(n, k)]) / total;

            // The smallest relative gap to any lifetime decides how many rows the piece's sweep
            // needs, so one sweep serves every component.
            double gap = double.PositiveInfinity;
            for (int l = 0; l < m; l++)
            {
                double lifetime = theta[LifetimeAt(n, l)];
                gap = Math.Min(gap, Math.Abs(lifetime - tau) / Math.Max(lifetime, tau));
            }
            var dr = Rows(_dr, Tier(adjoint, gap), bins);
            Sweep(new GaussIrfDecay(mu, sigma, tau), r, dr);

            if (m == 0) Response(k, alpha, total, r, dr, phi, rows);
            else
                for (int l = 0; l < m; l++)
                    Component(k, l, alpha, total, theta[LifetimeAt(n, l)], mu, sigma, tau, r, dr, phi, rows);
        }

        // Every alpha divides by the total, so each weight moves all pieces; this subtracts each
        // component over the total from every weight row.
        if (adjoint)
        {
            for (int l = 0; l < comps; l++)
            {
                var ph = phi.Slice(l * bins, bins);
                for (int k = 1; k < n; k++)
                {
                    var row = rows.Slice(Row(l, GaussIrf.WeightAt(n, k)), bins);
                    for (int j = 0; j < bins; j++) row[j] -= ph[j] / total;
                }
            }
        }

        for (int j = 0; j < bins; j++)
        {
            var y = shapes.Col(j);
            // The background column is each bin's width, or one per integer channel.
            if (Background) y[0] = Layout?.Width(j) ?? 1;
            for (int l = 0; l < comps; l++) y[off + l] = phi[l * bins + j];
            if (adjoint)
            {
                var dg = derivatives.Col(j);
                for (int i = 0; i < pairs; i++) dg[i] = rows[i * bins + j];
            }
        }
    }

    /// <summary>
    /// Adds one piece's pure response to the single component, and its derivatives
    /// to the rows of that component's gradient. The shift's row sums the mean's,
    /// and weight zero has no row of its own.
    /// </summary>
    private void Response(int k, double alpha, double total, ReadOnlySpan<double> r,
                          ReadOnlySpan2D<double> dr, Span<double> phi, Span<double> rows)
    {
        int n = Pieces, bins = Bins;
        for (int j = 0; j < bins; j++) phi[j] += alpha * r[j];
        if (rows.IsEmpty) return;
        var dmu = rows.Slice(Row(0, GaussIrf.MuAt(n, k)), bins);
        var dsigma = rows.Slice(Row(0, GaussIrf.SigmaAt(n, k)), bins);
        var dtau = rows.Slice(Row(0, GaussIrf.TauAt(n, k)), bins);
        var dshift = rows.Slice(Row(0, ShiftAt(n)), bins);
        for (int j = 0; j < bins; j++)
        {
            double v = alpha * dr[Gamma, j];
            dmu[j] = v;
            dsigma[j] = alpha * dr[Gamma1, j];
            dtau[j] = alpha * dr[Gamma2, j];
            dshift[j] += v;
        }
        if (k == 0) return;
        var dw = rows.Slice(Row(0, GaussIrf.WeightAt(n, k)), bins);
        for (int j = 0; j < bins; j++) dw[j] += r[j] / total;
    }

    /// <summary>
    /// The number of derivative rows a sweep fills: six within Near, where the
    /// expansion needs them, three for the adjoint and none otherwise.
    /// </summary>
    private static int Tier(bool d, double gap)
        => gap <= Near ? 6 : (d ? 3 : 0);

    /// <summary>
    /// Adds one piece's convolution with one lifetime to that lifetime's component,
    /// and its derivatives to the component's rows: the difference of the two
    /// decays where the lifetime and the tail are apart, its expansion within Near.
    /// </summary>
    private void Component(int k, int l, double alpha, double total, double lifetime,
                           double mu, double sigma, double tail, ReadOnlySpan<double> r,
                           ReadOnlySpan2D<double> dr, Span<double> phi, Span<double> rows)
    {
        int n = Pieces, bins = Bins;
        bool adjoint = !rows.IsEmpty;
        // A relative gap of 0 would divide by zero below; within Near the difference quotient is
        // replaced by its expansion around the mean of the two decays.
        double delta = lifetime - tail, gap = Math.Abs(delta) / Math.Max(lifetime, tail);
        bool near = gap <= Near, inner = gap <= Inner;
        var l0 = MemoryExtensions.AsSpan(_l, 0, bins);
        var dl = Rows(_dl, Tier(adjoint, gap), bins);
        Sweep(new GaussIrfDecay(mu, sigma, lifetime), l0, dl);
        var ph = phi.Slice(l * bins, bins);
        Span<double> dmu = default, dsigma = default, dtau = default, dshift = default, dlifetime = default, dw = default;
        if (adjoint)
        {
            dmu = rows.Slice(Row(l, GaussIrf.MuAt(n, k)), bins);
            dsigma = rows.Slice(Row(l, GaussIrf.SigmaAt(n, k)), bins);
            dtau = rows.Slice(Row(l, GaussIrf.TauAt(n, k)), bins);
            dshift = rows.Slice(Row(l, ShiftAt(n)), bins);
            dlifetime = rows.Slice(Row(l, 4 * n), bins);
            if (k > 0) dw = rows.Slice(Row(l, GaussIrf.WeightAt(n, k)), bins);
        }

        for (int b = 0; b < bins; b++)
        {
            double gm = l0[b], rj = r[b];
            double value, dtail = 0, dsm = 0, dst = 0, dlf = 0;
            if (near)
            {
                // These add each decay's derivative against its own time constant, times that
                // constant, to the decay.
                double g2  = gm + lifetime * dl[E2, b];
                double t2  = rj + tail * dr[E2, b];
                double d2  = 2 * dl[E2, b] + lifetime * dl[E5, b];
                double d2t = 2 * dr[E2, b] + tail * dr[E5, b];
                // The second-order term is centred between the two decays, so the value stays
                // symmetric in the lifetime and the tail.
                double dd = (d2 - d2t) / 12;
                value = 0.5 * (g2 + t2) - delta * dd;
                if (adjoint)
                {
                    // Within Inner, dividing by delta loses precision, so the average of the two
                    // derivatives stands in for the quotient.
                    double e = inner ? 0.25 * (d2 + d2t) : 0.5 * (g2 - t2) / delta;
                    dlf = e + dd;
                    dtail = e - dd;
                    if (inner)
                    {
                        dsm = 0.5 * (dl[E0, b] + lifetime * dl[E3, b] + dr[E0, b] + tail * dr[E3, b]);
                        dst = 0.5 * (dl[E1, b] + lifetime * dl[E4, b] + dr[E1, b] + tail * dr[E4, b]);
                    }
                    else { dsm = (lifetime * dl[E0, b] - tail * dr[E0, b]) / delta; dst = (lifetime * dl[E1, b] - tail * dr[E1, b]) / delta; }
                }
            }
            else
            {
                value = (lifetime * gm - tail * rj) / delta;
                if (adjoint)
                {
                    dsm = (lifetime * dl[E0, b] - tail * dr[E0, b]) / delta;
                    dst = (lifetime * dl[E1, b] - tail * dr[E1, b]) / delta;
                    dlf = (gm + lifetime * dl[E2, b] - value) / delta;
                    dtail = (value - rj - tail * dr[E2, b]) / delta;
                }
            }
            // Values below zero from rounding are cut off, and the weight rows use the same cut
            // value.
            ph[b] += alpha * Math.Max(0, value);
            if (adjoint)
            {
                // Mean, width and tail rows are set, not added, since each piece writes its own;
                // shift, lifetime and weight rows add over pieces.
                dmu[b]    = alpha * dsm;
                dsigma[b] = alpha * dst;
                dtau[b]   = alpha * dtail;
                dshift[b] += alpha * dsm;
                dlifetime[b] += alpha * dlf;
                if (k > 0) dw[b] += Math.Max(0, value) / total;
            }
        }
    }

    /// <summary>
    /// The offset of the row for component l and parameter m in the flat row buffer.
    /// </summary>
    private int Row(int l, int m) => (l * PairsPerComponent + m) * Bins;

    /// <summary>Tabulates a term over the doubling bins where there are any, else over the channels.</summary>
    private void Sweep(GaussIrfDecay term, Span<double> mass, Span2D<double> d)
    {
        if (Layout is { } b) term.Bins(b, mass, d);
        else term.Channels(mass, d);
    }

    /// <summary>
    /// A tier of zero gives an empty span, so the sweep fills the mass alone.
    /// </summary>
    private static Span2D<double> Rows(double[] buffer, int rows, int cols)
        => rows != 0 ? MemoryExtensions.AsSpan(buffer, 0, rows * cols).AsSpan2D(rows, cols)
                     : default;

    /// <summary>Whether the parameters are finite and in range.</summary>
    private bool Takes(ReadOnlySpan<double> theta)
    {
        foreach (double v in theta)
            if (!double.IsFinite(v)) return false;
        int n = Pieces;
        for (int k = 0; k < n; k++)
        {
            // A negated comparison also fails on NaN, though finiteness is checked above.
            if (!(theta[GaussIrf.SigmaAt(n, k)] > 0) || !(theta[GaussIrf.TauAt(n, k)] > 0)) return false;
            // Weights may be zero; only negatives are refused.
            if (k > 0 && theta[GaussIrf.WeightAt(n, k)] < 0) return false;
        }
        for (int l = 0; l < Lifetimes; l++)
            if (!(theta[LifetimeAt(n, l)] > 0)) return false;
        return true;
    }
}
