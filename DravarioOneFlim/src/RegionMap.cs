using System.Collections.Concurrent;
using Dravario.D7;
using Dravario.Runtime.Geometry;

namespace Dravario.One.Flim;


/// <summary>The regions of analysis traced on a frame, each pixel labelled with the set
/// of regions that cover it, and pooling a photon set's differences by them</summary>
/// <remarks>at most <see cref="MaxRegions"/> regions, a bit each</remarks>
public sealed class RegionMap {
    /// <summary>
    /// Each region is one bit of a ulong set, so there are 64 at most.
    /// </summary>
    public const int MaxRegions = 64;
    /// <summary>photons a <see cref="Pool"/> pass counts at a time</summary>
    const int PoolChunk = 1 << 20;


    /// <summary>
    /// Each pixel in the bounding box holds a label indexing _sets; label 0 is always the empty
    /// set.
    /// </summary>
    readonly ushort[] _labels;
    readonly ulong[] _sets;
    readonly int _x0, _y0, _width, _height;


    RegionMap(ValueList<RegionOutline> outlines, int positions, (int X0, int Y0, int Width, int Height) box, ushort[] labels, ulong[] sets) {
        Outlines = outlines;
        Positions = positions;
        _labels = labels;
        _sets = sets;
        (_x0, _y0, _width, _height) = box;
    }


    /// <summary>the traces, as they were given</summary>
    public ValueList<RegionOutline> Outlines { get; }

    /// <summary>positions along each axis of the frame the traces are in</summary>
    public int Positions { get; }


    /// <summary>the regions a photon whose measured positions are this pair is in, each
    /// its own bit; 0 where none is</summary>
    public ulong RegionsAt(int x, int y) => _sets[Label(x, y)];


    /// <summary>
    /// The uint casts send negative offsets out of range too, so pixels outside the box get label
    /// 0.
    /// </summary>
    int Label(int x, int y) =>
        (uint)(x - _x0) < _width && (uint)(y - _y0) < _height
            ? _labels[(y - _y0) * _width + x - _x0] : 0;


    /// <summary>the map of the outlines, each pixel inside the outlines' bounds labelled
    /// with the set of regions that cover it</summary>
    public static RegionMap Build(ValueList<RegionOutline> outlines, int positions) {
        if (outlines.Count > MaxRegions)
            throw new ArgumentException($"{outlines.Count} regions, and a frame holds {MaxRegions}");


        // Paths are flattened once here, and the result is used for both the bounds and the rows.
        Point2[]?[] chords = [.. outlines.Select(o => o is RegionOutline.Path p ? p.Flatten() : null)];
        double minX = double.PositiveInfinity, minY = minX, maxX = double.NegativeInfinity, maxY = maxX;
        for (var region = 0; region < outlines.Count; region++)
            if (chords[region] is Point2[] curve)
                foreach (Point2 chord in curve)
                    Reach(chord.X, chord.Y, chord.X, chord.Y);
            else if (outlines[region] is RegionOutline.Mask mask) {
                BitMask bits = mask.Bits;
                Reach(bits.X, bits.Y, bits.X + bits.Width, bits.Y + bits.Height);
            }
        int x0 = 0, y0 = 0, width = 0, height = 0;
        if (minX <= maxX) {
            // Pixel centres sit at i+0.5, so the first covered column is ceil(min-0.5); a minX of
            // 3.7 gives 4.
            x0 = Math.Max(0, Cell(Math.Ceiling(minX - 0.5), positions));
            y0 = Math.Max(0, Cell(Math.Ceiling(minY - 0.5), positions));
            // Cell clamps to [-1, positions+1] before the frame cap, which keeps far-off
            // coordinates from overflowing int.
            width = Math.Max(0, Math.Min(positions - 1, Cell(Math.Floor(maxX - 0.5), positions)) - x0 + 1);
            height = Math.Max(0, Math.Min(positions - 1, Cell(Math.Floor(maxY - 0.5), positions)) - y0 + 1);
        }
        // With no outlines, or none with extent, the box is empty and every lookup returns label
        // 0.
        ushort[] labels = new ushort[width * height];
        List<ulong> sets = [0];
        Dictionary<ulong, ushort> index = new() { [0] = 0 };
        for (var region = 0; region < outlines.Count; region++) {
            ulong bit = 1ul << region;
            // The label cache covers one region only: runs repeat the same label, so the
            // dictionary lookup is skipped.
            int from = -1, to = 0;
            Rows(outlines[region], chords[region], positions, Mark);


            // the region's bit joined into the label of every pixel of the run
            void Mark(int y, int from1, int to1) {
                Span<ushort> row = labels.AsSpan((y - y0) * width + from1 - x0, to1 - from1 + 1);
                for (var index1 = 0; index1 < row.Length; index1++)
                    row[index1] = Joined(row[index1]);
            }


            // the label of the pixel's set joined with this region's bit, the last label
            // joined remembered
            ushort Joined(ushort label) {
                if (label == from)
                    return (ushort)to;
                ulong set = sets[label] | bit;
                if (!index.TryGetValue(set, out ushort joined)) {
                    // Labels are ushort, so at most 65536 distinct region sets can exist, counting
                    // the empty one.
                    if (sets.Count > ushort.MaxValue)
                        throw new ArgumentException("the regions overlap too finely");
                    joined = index[set] = (ushort)sets.Count;
                    sets.Add(set);
                }
                from = label; to = joined; return joined;
            }
        }
        return new RegionMap(outlines, positions, (x0, y0, width, height), labels, [.. sets]);


        // the bounds widened to take in the given extremes
        void Reach(double x0, double y0, double x1, double y1) {
            minX = Math.Min(minX, x0); minY = Math.Min(minY, y0);
            maxX = Math.Max(maxX, x1); maxY = Math.Max(maxY, y1);
        }
    }


    /// <summary>each region's decay curve: the differences of the photons inside it,
    /// counted by channel</summary>
    public PooledDecay[] Pool(Photons photons, ParallelOptions? options) {
        // Photon positions only line up with the map when both use the same frame size.
        if (photons.Of.Positions != Positions)
            throw new ArgumentException($"a map of {Positions} positions for photons of {photons.Of.Positions}");
        int channels = photons.Of.Channels, labels = _sets.Length;
        int[] counts = new int[labels * channels];
        if (options == null)
            Count(0, photons.Count, counts);
        else if (photons.Count > 0)
            _ = Parallel.ForEach(Partitioner.Create(0, photons.Count, PoolChunk), options,
                () => new int[labels * channels],
                (range, _, own) => { Count(range.Item1, range.Item2, own); return own; },
                own => { lock (counts) for (var index = 0; index < counts.Length; index++) counts[index] += own[index]; });
        PooledDecay[] result = new PooledDecay[Outlines.Count];
        for (var region = 0; region < result.Length; region++) {
            int[] own = new int[channels];
            // Label 0 is skipped because it covers no region; a pixel in overlapping regions adds
            // to each of them.
            for (var label = 1; label < labels; label++)
                if ((_sets[label] >> region & 1) != 0) {
                    Span<int> from = counts.AsSpan(label * channels, channels);
                    for (var channel = 0; channel < channels; channel++)
                        own[channel] += from[channel];
                }
            result[region] = new(own, photons.ChannelPicoseconds);
        }
        return result;


        // the photons [from, to) counted by label and channel
        void Count(int from, int to, int[] own) =>
            CountRange(
                photons.X.AsSpan(from, to - from), photons.Y.AsSpan(from, to - from),
                photons.Dt.AsSpan(from, to - from), channels, own);
    }


    /// <summary>each photon counted under its pixel's label and its channel, photons
    /// outside every region or past the channels left out</summary>
    void CountRange(
        ReadOnlySpan<ushort> x, ReadOnlySpan<ushort> y, ReadOnlySpan<ushort> dt, int channels, Span<int> own) {
        ReadOnlySpan<ushort> labels = _labels;
        int x0 = _x0, y0 = _y0;
        uint width = (uint)_width, height = (uint)_height;
        for (var index = 0; index < x.Length; index++) {
            uint column = (uint)(x[index] - x0), row = (uint)(y[index] - y0);
            if (column >= width || row >= height)
                continue;
            // Differences of channels or more, including the TDC's 65535 clamp when it is past the
            // range, are dropped.
            int label = labels[(int)(row * width + column)], clock = dt[index];
            if (label == 0 || clock >= channels)
                continue;
            own[label * channels + clock]++;
        }
    }


    /// <summary>the row runs an outline covers: a flattened path's, or a mask's clipped
    /// to the frame</summary>
    static void Rows(RegionOutline outline, Point2[]? chords, int positions, Action<int, int, int> run) {
        if (chords != null) {
            Polyline.Rows(chords, positions, positions, run);
            return;
        }
        if (outline is RegionOutline.Mask mask) mask.Bits.Rows((y, from, to) => {
            // Mask runs are clipped to the frame, so Mark never writes outside the box found from
            // the mask bounds.
            if (from < 0) from = 0;
            to = Math.Min(positions - 1, to);
            if ((uint)y < positions && from <= to)
                run(y, from, to);
        });
    }


    static int Cell(double at, int positions) => (int)Math.Clamp(at, -1, positions + 1);
}
