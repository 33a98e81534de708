/*
 * Round-trips a photons file through D7FileWriter and D7FileReader: datasets of several element
 * types, a string attribute, item counts, dimensions and ranged reads. A second test cuts a file
 * short after writing; the reader opens it by recovery, with the datasets trimmed to what
 * survived.
 */
using Dravario.D7;
using Xunit;

namespace Dravario.Tests.D7;

public class D7FileTests
{
    /// <summary>
    /// i * step is cast to ushort, so values wrap past 65535: Ramp(50_000, 3) wraps from i = 21846
    /// on.
    /// </summary>
    static ushort[] Ramp(int count, int step) =>
        Enumerable.Range(0, count).Select(i => (ushort)(i * step)).ToArray();

    [Fact]
    public void WrittenDatasetsAttributesAndRangesReadBack()
    {
        using var temp = new TempFolder();
        var path = temp.File("t.photons");
        var x = Ramp(50_000, 3);
        var ms = Enumerable.Range(0, 40).Select(i => (ulong)i * 1000).ToArray();
        using (var w = new D7FileWriter(path))
        {
            w.CreateDataset<ushort>("/photons/x");
            // Named without the leading slash, yet found below as "/photons/ms".
            w.CreateDataset<ulong>("photons/ms");
            // Each item is a 4 by 3 block, so the 24 floats below make two items and Dims reads
            // [2, 4, 3].
            w.CreateDataset<float>("/image", 4, 3);
            w["/photons/TacChannel"] = "12.2";
            w.Append(x, "/photons/x");
            w.Append(ms, "/photons/ms");
            w.Append(Enumerable.Range(0, 24).Select(i => (float)i).ToArray(), "/image");
        }

        using var r = new D7FileReader(path);
        Assert.False(r.Recovered);
        Assert.Equal("12.2", r["/photons/TacChannel"]);
        Assert.Equal(50_000, r.Datasets["/photons/x"].Items);
        Assert.Equal(typeof(ulong), r.Datasets["/photons/ms"].Type);
        Assert.Equal([2L, 4, 3], r.Datasets["/image"].Dims);

        var range = new ushort[1000];
        r.Read(range, "/photons/x", 30_000, 1000, new ParallelOptions());
        Assert.Equal(x[30_000..31_000], range);
        var both = new ulong[10];
        var image = new float[12];
        // Reads item 1 of both columns at once: the second ms value, 1000, and the image's second
        // block, which starts at float 12.
        r.Read([D7Column.Of("/photons/ms", both), D7Column.Of("/image", image)], 1, 1);
        Assert.Equal(1000UL, both[0]);
        Assert.Equal(12f, image[0]);
    }

    [Fact]
    public void CutFileOpensThroughRecoveryWithThePagesBeforeTheCut()
    {
        using var temp = new TempFolder();
        var path = temp.File("cut.photons");
        // Past 8 MiB even encoded, so the walk goes through a running index before the entry scan.
        var random = new Random(7);
        var x = Enumerable.Range(0, 3_000_000).Select(_ => (ushort)random.Next()).ToArray();
        var y = Enumerable.Range(0, 3_000_000).Select(_ => (ushort)random.Next()).ToArray();
        using (var w = new D7FileWriter(path))
        {
            w.CreateDataset<ushort>("/photons/x");
            w.CreateDataset<ushort>("/photons/y");
            w["FileGuid"] = "g";
            w.Append(x, "/photons/x");
            w.Append(y, "/photons/y");
        }
        // Cutting 300000 bytes off the end leaves a file the reader must recover.
        using (var f = File.OpenWrite(path)) f.SetLength(f.Length - 300_000);

        using var r = new D7FileReader(path);
        Assert.True(r.Recovered);
        Assert.Equal("g", r["FileGuid"]);
        long items = r.Datasets["/photons/y"].Items;
        // Recovery keeps at least one item, but not all of them.
        Assert.InRange(items, 1, y.Length - 1);
        var tail = new ushort[100];
        r.Read(tail, "/photons/y", items - 100, 100);
        Assert.Equal(y[(int)(items - 100)..(int)items], tail);
    }
}
