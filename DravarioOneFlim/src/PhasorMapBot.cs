using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Gauss;
using Dravario.Runtime.Collections;
using Dravario.Runtime.Geometry;

namespace Dravario.One.Flim;

/// <summary>
/// The FLIM phasor plot. One pass of the pixel moments over the whole frame gives the per-pixel
/// phasor, then the calibrated cloud is labelled by the cursors and each cursor's mean phasor
/// lifetimes are computed from the cloud.
/// </summary>
public sealed class PhasorMapBot : Bot
{
    public readonly Input<PhasorMoments> Moments;
    public readonly Input<PhasorCalibration> Calibration;
    public readonly Input<ResultRow> Row;
    public readonly Input<FlimPhasor> Settings;
    /// <summary>The frame's spatial selector (not written to the project, so it can be null).</summary>
    public readonly Input<RegionMap> Regions;
    /// <summary>Region the spatial toggle restricts the cloud to, or -1.</summary>
    public readonly Input<int> Selected;
    public readonly Input<int> PixelSize;
    public readonly Output<PhasorMap> Map;

    public PhasorMapBot()
    {
        Moments      = AddInput<PhasorMoments>("moments");
        Calibration  = AddInput<PhasorCalibration>("calibration");
        Row          = AddInput<ResultRow>("row");
        Settings     = AddInput<FlimPhasor>("settings");
        Regions      = AddInput<RegionMap>("regions");
        Selected     = AddInput<int>("selected");
        PixelSize    = AddInput<int>("pixel size");
        Map          = AddOutput<PhasorMap>("map");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        PhasorMoments? m = Moments.Value;
        PhasorCalibration? c = Calibration.Value;
        FlimPhasor? s = Settings.Value;
        // The map is produced only when moments, calibration and settings are all present; if any
        // is missing the output is cleared to null rather than left holding an earlier frame's
        // map.
        Map.Set(m is not null && c is not null && s is not null
            ? For(m, c, Row.Value, s, Regions.Value, Selected.Value, PixelSize.Value, cancellationToken)
            : null);

        return Task.CompletedTask;
    }

    /// <summary>Computes the phasor map and its cursor labels without writing to the project.</summary>
    public static PhasorMap For(PhasorMoments m, PhasorCalibration cal, ResultRow? row, FlimPhasor settings,
                                RegionMap? regions, int selected, int pixelSize, CancellationToken ct = default)
    {
        int width   = m.Width;
        int height  = m.Height;
        int harmonic = m.Harmonic;
        int channels = m.Channels;
        int pixels   = width * height;

        int  minimum = settings.MinimumPhotons;
        double omega = harmonic * m.Omega;

        // Per-pixel fractions are solved only for a fresh fit with one to 2·harmonic+1 components;
        // a stale row, an empty fit or one with more components leaves lifetimes and fractions
        // null.
        double[]? lifetimes = row is not null && !row.Stale
            && row.Result is { } result && result.Components.Count > 0 && result.Components.Count <= 2 * harmonic + 1
            ? [.. result.Components.Select(static c => c.Lifetime)]
            : null;
        // One angular frequency per harmonic, so with harmonic 3 and base omega w the solver sees
        // w, 2w and 3w.
        double[] omegas = [.. Enumerable.Range(1, harmonic).Select(n => n * m.Omega)];
        int components  = lifetimes?.Length ?? 0;

        var g         = new float[pixels];
        var s         = new float[pixels];
        var tauPhi    = new float[pixels];
        var tauPhiErr = new float[pixels];
        var tauM      = new float[pixels];
        var tauMErr   = new float[pixels];
        var photons   = new int[pixels];
        var fractions = lifetimes is null
            ? null
            : Enumerable.Range(0, components).Select(_ => new float[pixels]).ToArray();

        // The mapped cloud. Rows are written by distinct threads, so the destination of every row
        // and its start in the cloud are computed first (serially, once) and each thread writes
        // only its own.
        int photonPixels = 0;
        // Prefix sums of gated pixels per row: if rows 0 and 1 hold 4 and 2 pixels at or above the
        // minimum, row 1 writes from cloud index 4 and row 2 from 6.
        var rowStart = new int[height + 1];
        for (int y = 0; y < height; y++)
        {
            int count = 0;
            for (int x = 0; x < width; x++)
            {
                int N = m.Moments.Photons(y * width + x);
                // Every pixel with any photon counts toward sharing the background, even one below
                // the photon minimum, so the share does not depend on the gate.
                if (N > 0) photonPixels++;
                if (N > 0 && N >= minimum) count++;
            }
            rowStart[y + 1] = rowStart[y] + count;
        }

        // The same share of the lifetime-independent background every pixel is charged.
        double share = photonPixels > 0 ? cal.Floor * channels / photonPixels : 0.0;

        var cloud      = new Phasor[rowStart[height]];
        var cloudPixel = new int[cloud.Length];

        ParallelRows.For(height, width, ct, (first, last) =>
        {
            // Solver and buffers are created per thread range because they are written during the
            // pass and must not be shared between threads.
            var solver = lifetimes is null ? null : new PhasorFractions(lifetimes, omegas);
            var h = new Phasor[harmonic];
            var f = new double[components];
            var scratch = new double[components];

            for (int y = first; y < last; y++)
            {
                int destination = rowStart[y];
                for (int x = 0; x < width; x++)
                {
                    // ParallelRows hands each thread a disjoint range of complete rows, so the
                    // index is unique.
                    int i = y * width + x;
                    int N = m.Moments.Photons(i);
                    photons[i] = N;

                    if (N == 0)
                    {
                        // A pixel with no photons has no phasor; NaN marks it as empty in every
                        // image, and it never enters the cloud.
                        g[i] = s[i] = tauPhi[i] = tauPhiErr[i] = tauM[i] = tauMErr[i] = float.NaN;
                        for (int k = 0; k < components; k++) fractions![k][i] = float.NaN;
                        continue;
                    }

                    ReadOnlySpan<double> sums = m.Moments.Sums(i);

                    for (int n = 1; n <= harmonic; n++)
                    {
                        // Sums holds interleaved real and imaginary pairs; harmonic n takes pair
                        // n-1 for the first term and pair 2n-1 for the second, so the buffer must
                        // hold at least 2·(2·harmonic) values.
                        int first1 = 2 * (n - 1);
                        int first2 = 2 * (2 * n - 1);

                        h[n - 1] = Phasor.FromSums(N,
                            new Complex(sums[first1], sums[first1 + 1]),
                            new Complex(sums[first2], sums[first2 + 1]),
                            share, cal.Flat[n - 1])
                            .Calibrate(cal.Factors[n - 1]);
                    }

                    // The last computed harmonic is the one that is shown and used for lifetimes,
                    // matching omega = harmonic·m.Omega.
                    Phasor fundamental = h[harmonic - 1];
                    (g[i], s[i])  = ((float) fundamental.G, (float) fundamental.S);
                    tauPhi[i]    = (float) fundamental.PhaseLifetime(omega);
                    tauPhiErr[i] = (float) fundamental.PhaseLifetimeError(omega);
                    tauM[i]      = (float) fundamental.ModulationLifetime(omega);
                    tauMErr[i]   = (float) fundamental.ModulationLifetimeError(omega);

                    if (solver is not null)
                    {
                        solver.Solve(h, f, scratch, false);
                        for (int k = 0; k < components; k++) fractions![k][i] = (float) f[k];
                    }

                    // Only pixels at or above the photon minimum are mapped, in row order, so the
                    // cloud order is the same whatever the threading.
                    if (N >= minimum)
                    {
                        cloud[destination]      = fundamental;
                        cloudPixel[destination] = i;
                        destination++;
                    }
                }
            }
        });
        // A cancelled pass leaves the arrays partly written, so it is stopped here before
        // labelling or publishing.
        ct.ThrowIfCancellationRequested();

        (byte[] labels, PhasorCursorMean[] cursors) = Label(settings.Cursors, cloud, cloudPixel, photons, pixels, omega);

        return new PhasorMap(
            width, height, harmonic, omega,
            g, s,
            tauPhi, tauPhiErr, tauM, tauMErr,
            photons,
            lifetimes, fractions,
            cloud, cloudPixel, InRegion(cloudPixel, width, regions, selected, pixelSize),
            minimum, cal.Source,
            labels, cursors);
    }

    /// <summary>
    /// Labels the cloud by the cursors and computes the per-cursor mean. Each point goes to the
    /// last cursor that contains it; the mean is taken over the gated cloud points that fell
    /// inside the cursor.
    /// </summary>
    private static (byte[] Labels, PhasorCursorMean[] Cursors) Label(
        ValueList<PhasorCursor> cursors, Phasor[] cloud, int[] cloudPixel, int[] photons, int pixels, double omega)
    {
        var labels = new byte[pixels];

        for (int c = 0; c < cursors.Count; c++)
        {
            // Cursor outlines are cast to a path; a cursor with any other outline kind throws
            // here.
            Point2[] outline = ((RegionOutline.Path) cursors[c].Outline).Flatten(PhasorCursor.Tolerance);
            for (int i = 0; i < cloud.Length; i++)
                if (Polyline.Contains(outline, new Point2(cloud[i].G, cloud[i].S)))
                    labels[cloudPixel[i]] = (byte) (c + 1);
        }

        var gSum  = new double[cursors.Count];
        var sSum  = new double[cursors.Count];
        var total = new double[cursors.Count];
        var count = new int[cursors.Count];

        for (int i = 0; i < cloud.Length; i++)
        {
            int label = labels[cloudPixel[i]] - 1;
            if (label < 0) continue;

            // Weighted by the photons in each pixel, so a bright pixel counts for the photons it
            // carries rather than one vote.
            double weight = photons[cloudPixel[i]];
            gSum[label]  += weight * cloud[i].G;
            sSum[label]  += weight * cloud[i].S;
            total[label] += weight;
            count[label]++;
        }

        var means = new PhasorCursorMean[cursors.Count];
        for (int c = 0; c < means.Length; c++)
        {
            // A cursor with no points gets a NaN mean and zero count instead of dividing by zero.
            Phasor mean = total[c] > 0
                ? new Phasor(gSum[c] / total[c], sSum[c] / total[c], 0, 0, 0, total[c])
                : new Phasor(double.NaN, double.NaN, 0, 0, 0, 0);

            means[c] = new PhasorCursorMean(cursors[c].Name, count[c],
                mean.G, mean.S, mean.PhaseLifetime(omega), mean.ModulationLifetime(omega), cursors[c].Tint(c));
        }

        return (labels, means);
    }

    /// <summary>Which mapped pixels fall inside the spatial selector's chosen region.</summary>
    private static int[] InRegion(int[] cloudPixel, int width, RegionMap? regions, int selected, int pixelSize)
    {
        // An empty list means no spatial restriction is drawn, whether the selector is absent or
        // the index is out of range.
        if (regions is null || selected < 0 || selected >= regions.Outlines.Count) return [];

        var grid = new PixelGrid(regions.Positions, pixelSize);
        var hits = new List<int>();

        for (int i = 0; i < cloudPixel.Length; i++)
        {
            int cx = cloudPixel[i] % width;
            int cy = cloudPixel[i] / width;
            // The sample's centre in the selector's scaled coordinates, exactly where a click at
            // that position would have landed it.
            int sx = grid.First + cx * grid.Size + grid.Size / 2;
            int sy = grid.First + cy * grid.Size + grid.Size / 2;

            // RegionsAt returns a bit mask with one bit per region; bit "selected" marks
            // membership.
            if ((regions.RegionsAt(sx, sy) >> selected & 1) != 0) hits.Add(i);
        }

        return [.. hits];
    }
}
