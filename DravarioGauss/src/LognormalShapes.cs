using System;
using System.Linq;
using Dravario.Runtime;
using Dravario.Runtime.Numerics;

namespace Dravario.Gauss;

/// <summary>
/// Lognormal distributions of lifetimes over a grid of basis decay shapes, with an optional flat background.
/// </summary>
/// <remarks>
/// A component's shape is the basis shapes weighted by a Gaussian in log-lifetime about the component's lifetime,
/// truncated at ten widths to each side and normalized to unit sum. Its parameters are its lifetime and its width;
/// the amplitudes enter linearly.
/// </remarks>
public sealed class LognormalShapes : ISeparableModel {
    /// <summary>
    /// Ten widths on each side leave out Gaussian tails of about exp(-50), so the lost weight is
    /// far below double precision.
    /// </summary>
    private const double Reach = 10;

    private readonly double[] _basis;
    private readonly double[] _u, _cell;
    private readonly double[] _p, _dt, _dw;

    /// <summary>Shapes with <paramref name="background" /> and <paramref name="components" />.</summary>
    /// <param name="basis">The lifetimes' shapes; one per row.</param>
    /// <param name="lifetimes">The basis lifetimes, finite, positive and ascending.</param>
    public LognormalShapes(ReadOnlySpan2D<double> basis, ReadOnlySpan<double> lifetimes, int components, bool background = true) {
        int x = basis.Rows, n = basis.Cols;
        if (x < 2 || n < 1) throw new ArgumentException("fewer than two lifetimes or no bins", nameof(basis));
        if (lifetimes.Length != x) throw new ArgumentException($"{lifetimes.Length} lifetimes for {x} shapes", nameof(lifetimes));
        if (components < 1) throw new ArgumentOutOfRangeException(nameof(components), components, "must be > 0");

        // Lifetimes are kept as natural logs because the Gaussian weights are built in
        // log-lifetime.
        _u = new double[x];
        for (int i = 0; i < x; i++) {
            double u = lifetimes[i];
            // The negated comparisons also reject NaN. Strict ascent is needed so that the binary
            // searches in Weights find a single window.
            if (!(u > 0) || double.IsInfinity(u) || i > 0 && !(u > lifetimes[i - 1]))
                throw new ArgumentException($"lifetime {i} ({u}) is not finite, > 0 and ascending", nameof(lifetimes));
            _u[i] = Math.Log(u);
        }
        _cell = new double[x];
        for (int i = 0; i < x; i++) {
            // At the two ends, the missing neighbour is replaced by the point itself.
            double below = _u[Math.Max(0, i - 1)], above = _u[Math.Min(x - 1, i + 1)];
            // Each interior point gets half the gap between its neighbours, and each end gets its
            // full one-sided gap, so the weights approximate an integral over log-lifetime.
            _cell[i] = i == 0 || i == x - 1 ? above - below : (above - below) / 2;
            // Spacing starts at zero, and the first point contributes no gap.
            Spacing = Math.Max(Spacing, i > 0 ? _u[i] - _u[i - 1] : 0);
        }

        // The shapes are copied column-major, so a column holds one bin across all lifetimes and
        // Evaluate can slice it by a lifetime window.
        _basis = new double[x * n];
        Span2D<double> flat = _basis.AsSpan().AsSpan2D(x, n);
        for (int j = 0; j < n; j++)
            for (int i = 0; i < x; i++) {
                double s = basis[i, j];
                if (!(s >= 0) || double.IsInfinity(s)) throw new ArgumentException("a shape is not finite and >= 0", nameof(basis));
                flat[i, j] = s;
            }
        _p = new double[x];
        _dt = new double[x];
        _dw = new double[x];
        Grid = x;
        Components = components;
        Background = background;
        Bins = n;

        // With a background, shape 0 is the flat row, so component c is shape 1 + c.
        int at = background ? 1 : 0;
        // Each component pairs its shape with two parameters: its lifetime at index c and its
        // width at Components + c. That gives 2 * Components derivative rows, ordered lifetime
        // then width.
        _pairs = Enumerable.Range(0, components)
            .SelectMany(c => new[] { (at + c, c), (at + c, components + c) })
            .ToArray();
    }

    /// <summary>The distribution's grid.</summary>
    public int Grid { get; }

    /// <summary>The decay components.</summary>
    public int Components { get; }

    /// <summary>Whether the model has a background.</summary>
    public bool Background { get; }

    /// <summary>The widest spacing, in natural-log lifetime, of the basis grid.</summary>
    public double Spacing { get; }

    /// <summary>The bins.</summary>
    public int Bins { get; }

    /// <inheritdoc />
    public int Shapes => Components + (Background ? 1 : 0);

    /// <inheritdoc />
    public int Parameters => 2 * Components;

    private readonly ValueTuple<int, int>[] _pairs;

    /// <inheritdoc />
    public ReadOnlySpan<(int Shape, int Term)> Pairs => _pairs;

    /// <inheritdoc />
    public void Evaluate(ReadOnlySpan<double> theta, Span2D<double> shapes, Span2D<double> derivatives) {
        int n = Bins, at = Background ? 1 : 0;
        // An empty derivatives span means no derivatives are wanted.
        bool wanted = derivatives.Rows > 0;
        if (theta.Length != Parameters || shapes.Rows != Shapes || shapes.Cols != n
            || (wanted && (derivatives.Rows != _pairs.Length || derivatives.Cols != n)))
            throw new ArgumentException("Shapes differ.");
        // The background shape is a constant 1 in every bin.
        if (Background)
            for (int i = 0; i < n; i++) shapes[0, i] = 1;
        Span2D<double> basis = _basis.AsSpan().AsSpan2D(Grid, n);
        for (int c = 0; c < Components; c++) {
            // theta[c] is the lifetime itself, not its log; Weights takes the log.
            double u = theta[c], width = theta[Components + c];
            // If any component's weights are invalid, every shape is set to NaN and the call
            // returns. Derivatives may already hold values from earlier components.
            if (!Weights(u, width, out int lo, out int hi)) {
                for (int i = 0; i < shapes.Rows; i++)
                    for (int j = 0; j < n; j++) shapes[i, j] = double.NaN;
                return;
            }
            // _p, _dt and _dw are shared scratch arrays, filled afresh for each component before
            // they are read.
            Span<double> p = _p.AsSpan(lo, hi - lo), dt = _dt.AsSpan(lo, hi - lo), dw = _dw.AsSpan(lo, hi - lo);
            for (int i = 0; i < n; i++) {
                Span<double> b = basis.Col(i)[lo..hi];
                shapes[at + c, i] = MathX.Dot(p, b);
                if (wanted) {
                    derivatives[2 * c, i] = MathX.Dot(dt, b);	// by the lifetime
                    derivatives[2 * c + 1, i] = MathX.Dot(dw, b);	// by the width
                }
            }
        }
    }

    /// <summary>Fills the weights over the window about <paramref name="tau" />; <c>false</c> if they are invalid or vanish.</summary>
    private bool Weights(double tau, double w, out int lo, out int hi) {
        lo = hi = 0;
        // A nonpositive, infinite or NaN lifetime or width fails here. For NaN, the comparisons
        // are false, but IsFinite catches it.
        if (tau <= 0 || w <= 0 || !double.IsFinite(tau) || !double.IsFinite(w)) return false;
        double u = Math.Log(tau);
        lo = Array.BinarySearch(_u, u - Reach * w);
        // A missing value gives ~index, the first grid point above the bound, so lo is inclusive.
        lo = lo < 0 ? ~lo : lo;
        hi = Array.BinarySearch(_u, u + Reach * w);
        // hi is exclusive. An exact match is bumped by one so that the endpoint falls inside the
        // window.
        hi = hi < 0 ? ~hi : hi + 1;
        // An empty window means the lifetime lies more than ten widths outside the grid.
        if (lo >= hi) return false;
        double sum = 0;
        for (int i = lo; i < hi; i++) {
            double z = (_u[i] - u) / w;
            _p[i] = _cell[i] * Math.Exp(-0.5 * z * z);
            sum += _p[i];
        }
        // Underflow of every weight can make the sum vanish, even inside the window.
        if (sum <= 0) return false;
        double m1 = 0, m2 = 0;
        for (int i = lo; i < hi; i++) {
            _p[i] /= sum;
            double v = _u[i] - u;
            m1 += _p[i] * v;
            m2 += _p[i] * v * v;
        }
        double ww = w * w;
        for (int i = lo; i < hi; i++) {
            double v = _u[i] - u;
            // These are the derivatives of the normalized weights. By the quotient rule, the
            // centred first moment comes out, so the column sums of _dt are zero. The 1/tau factor
            // is the chain rule through u = log(tau).
            _dt[i] = _p[i] * (v - m1) / (ww * tau);
            // Likewise, the centred second moment makes the column sums of _dw zero, so each shape
            // keeps its unit sum.
            _dw[i] = _p[i] * (v * v - m2) / (ww * w);
        }
        return true;
    }
}
