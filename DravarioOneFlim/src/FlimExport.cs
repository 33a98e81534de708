/*
 * Gathers the shown picture, its counts and the results table once the document has settled, or
 * walks every frame through read, sort, count and orientation in parallel, and writes each out as
 * files. PNGs are assembled by hand: a signature, an IHDR header, one zlib-compressed IDAT of
 * unfiltered rows and an empty IEND, each chunk closed by a CRC-32. Counts are stored as 16-bit
 * big-endian grey samples, RGBA pictures as 8-bit samples.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using Dravario.One.Kernel;

namespace Dravario.One.Flim;

/// <summary>
/// Writes a document's output into a folder: the shown picture, its photon counts and the results
/// table for the view; each frame's photon counts and the results table for all frames. Pictures
/// are 8-bit RGBA PNGs, counts 16-bit grey PNGs (clamped at 65535), tables CSV.
/// </summary>
public sealed class FlimExport(Document document, FlimGraph graph) : IFlimExport
{
    /// <summary>
    /// The cast throws unless the document holds a FlimAnalysis, so a wrong document fails when the
    /// exporter is built, not when it exports.
    /// </summary>
    private readonly Document<FlimAnalysis> _document = (Document<FlimAnalysis>)document;

    public async Task<IReadOnlyList<string>> Export(string folder, CancellationToken ct = default)
    {
        // Waits for the graph to finish computing so the picture, frame and table read below
        // belong to the same state.
        await _document.WhenSettled(ct);
        var picture = graph.Picture.Picture.Value
            ?? throw new InvalidOperationException(graph.Recording.Problem.Value ?? "no picture to export");
        var analysis = _document.Content.Value;
        // The active frame index is clamped into the frame list, so a stale index past the end
        // picks the last frame.
        var frame = analysis.Frames[Math.Clamp(graph.ActiveFrame.Value, 0, analysis.Frames.Count - 1)];
        Directory.CreateDirectory(folder);
        var name = Name(folder, frame.Name);
        string[] paths = [name + ".png", name + " counts.png", Name(folder, "results") + ".csv"];
        // Colour type 6 is RGBA, so each pixel becomes four bytes and a row is width × 4 bytes.
        WritePng(paths[0], picture.Image.Width, picture.Image.Height, 8, 6,
            picture.Pixels.SelectMany(p => new[] { (byte)p.Red, (byte)p.Green, (byte)p.Blue, (byte)p.Alpha }).ToArray());
        WriteCounts(paths[1], picture.Image);
        File.WriteAllText(paths[2], FlimTables.ResultsCsv(_document, graph));
        return paths;
    }

    public void Frames(string folder, int threads, Action<int, int> done, CancellationToken ct)
    {
        var analysis = _document.Content.Value;
        var recording = graph.Recording.Recording.Value
            ?? throw new InvalidOperationException(graph.Recording.Problem.Value ?? "no recording");
        var index = graph.Index.Index.Value ?? throw new InvalidOperationException("no recording index");
        var frames = analysis.Frames;
        var finished = 0;
        Directory.CreateDirectory(folder);
        done(0, frames.Count);
        // Frames run independently, each on its own sorted buffer; MaxDegreeOfParallelism is at
        // least 1 even when threads is 0 or negative.
        Parallel.For(0, frames.Count,
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, threads) }, f =>
        {
            // The sorted photons are disposed when the frame's files are written, so at most one
            // sorted buffer per worker is alive at a time.
            using var sorted = SortBot.Sort(FlimFits.Read(recording, index, analysis, frames[f], null, null),
                analysis.PixelSize, ct);
            var image = OrientBot.Turn(CountsBot.Count(sorted), analysis.Display.Orientation, ct);
            WriteCounts(Name(folder, $"{f + 1} {frames[f].Name} counts") + ".png", image);
            // Interlocked gives each finished frame a distinct count, so progress reaches
            // frames.Count exactly once even though frames finish out of order.
            done(Interlocked.Increment(ref finished), frames.Count);
        });
        // The table is written only after every frame, since Parallel.For returns only when all
        // have finished or cancellation throws.
        File.WriteAllText(Name(folder, "results") + ".csv", FlimTables.ResultsCsv(_document, graph));
    }

    /// <summary>The document's title and <paramref name="what"/>, as a file name in the folder.</summary>
    private string Name(string folder, string what) => Path.Combine(folder, string.Concat(
        $"{_document.Title} {what}".Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));

    /// <summary>
    /// Counts are clamped to 0–65535 and written high byte first, as 16-bit PNG samples require:
    /// 300 becomes 0x01, 0x2C and 70000 becomes 0xFF, 0xFF.
    /// </summary>
    private static void WriteCounts(string path, PhotonImage image) =>
        WritePng(path, image.Width, image.Height, 16, 0, image.Photons.SelectMany(n =>
        {
            var v = (ushort)Math.Clamp(n, 0, ushort.MaxValue);
            return new[] { (byte)(v >> 8), (byte)v };
        }).ToArray());

    /// <summary>A PNG of rows of <paramref name="pixels"/>, unfiltered.</summary>
    private static void WritePng(string path, int width, int height, byte depth, byte colour, byte[] pixels)
    {
        // Bytes per row come from the buffer length; Max keeps a zero height from dividing by
        // zero.
        var row = pixels.Length / Math.Max(1, height);
        using var png = File.Create(path);
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        (header[8], header[9]) = (depth, colour);
        // Bytes 10 to 12 of the header stay zero: deflate compression, standard filtering, no
        // interlace.
        Chunk(png, "IHDR", header);
        using var data = new MemoryStream();
        // leaveOpen keeps the MemoryStream readable after the zlib stream is disposed and has
        // flushed its final block.
        using (var zlib = new ZLibStream(data, CompressionLevel.Fastest, true))
            for (var y = 0; y < height; y++)
            {
                // Filter type 0 before every row means the row bytes are stored unchanged.
                zlib.WriteByte(0);
                zlib.Write(pixels, y * row, row);
            }
        Chunk(png, "IDAT", data.ToArray());
        Chunk(png, "IEND", []);
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        png.Write(head);
        png.Write(data);
        // The CRC covers the type and data but not the length, starts from all ones and is
        // inverted at the end.
        var crc = Crc(Crc(uint.MaxValue, head.AsSpan(4)), data) ^ uint.MaxValue;
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        png.Write(tail);
    }

    /// <summary>
    /// Table-driven CRC-32 over the reflected polynomial PNG uses, one entry per byte value.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
