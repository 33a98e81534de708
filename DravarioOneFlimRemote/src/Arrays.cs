using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Dravario.Runtime.Colors;

namespace Dravario.One.Flim.Remote;

/// <summary>An array as the wire carries it: a numpy dtype name, the shape and the raw little-endian bytes.</summary>
internal sealed record WireArray(string Dtype, long[] Shape, byte[] Data);

/// <summary>The named arrays a caller may read off the analysis: the images (in the orientation the picture is
/// shown in, pages first, then height and width) and the data behind the plots.</summary>
internal static class Arrays
{
    /// <summary>The array of that name as the graph last computed it.</summary>
    /// <exception cref="ArgumentException">No array has that name.</exception>
    /// <exception cref="InvalidOperationException">The analysis has no such array yet.</exception>
    public static WireArray Of(FlimGraph graph, FlimAnalysis analysis, string name, CancellationToken ct) => name switch
    {
        "intensity" => From(graph.Orient.Turned.Value, name, i => Image(i.Photons, i.Width, i.Height)),
        // The quick estimate is held unturned, so it is turned here as the picture is.
        "lifetime" => From(graph.Lifetime.Lifetime.Value, name, q =>
        {
            var (lifetime, width, height) = OrientBot.Turn(q.Lifetime, q.Width, q.Height, analysis.Display.Orientation, ct);
            return Image(lifetime, width, height);
        }),
        "shown" => From(graph.OrientLifetime.Turned.Value, name, s => Image(s.Lifetime, s.Width, s.Height)),
        "picture" => From(graph.Picture.Picture.Value, name, p => Colours(p.Pixels, p.Image.Width, p.Image.Height)),
        "map_tau" => From(graph.OrientMap.Turned.Value, name, m => Image(m.Lifetime, m.Width, m.Height)),
        "map_a" => From(graph.OrientMap.Turned.Value, name, m => Image(m.Amplitudes, m.Width, m.Height)),
        "map_a_err" => From(graph.OrientMap.Turned.Value, name, m => Image(m.Errors, m.Width, m.Height)),
        "map_f" => From(graph.OrientMap.Turned.Value, name, m => Image(m.Shares, m.Width, m.Height)),
        "phasor_g" => From(graph.OrientPhasor.Turned.Value, name, f => Image(f.G, f.Width, f.Height)),
        "phasor_s" => From(graph.OrientPhasor.Turned.Value, name, f => Image(f.S, f.Width, f.Height)),
        "phasor_tau_phi" => From(graph.OrientPhasor.Turned.Value, name, f => Image(f.TauPhi, f.Width, f.Height)),
        "phasor_tau_m" => From(graph.OrientPhasor.Turned.Value, name, f => Image(f.TauM, f.Width, f.Height)),
        "phasor_f" => From(graph.OrientPhasor.Turned.Value, name, f => Image(f.Fractions ?? [], f.Width, f.Height)),
        "phasor_labels" => From(graph.OrientPhasor.Turned.Value, name, f =>
            new WireArray("uint8", [f.Height, f.Width], f.Labels)),
        // Data: the plots' values, never marked.
        "decay" => From(graph.Root.Decay.Value, name, d => Data("int32", d.Photons)),
        "timeline" => From(graph.Timeline.Timeline.Value, name, t => Data("int64", t.Counts)),
        "fit" => From(graph.Curve.Curve.Value, name, c => Data("float64", c.Expected)),
        "residuals" => From(graph.Curve.Curve.Value, name, c => Data("float64", c.Residuals)),
        "irf" => From(graph.Irf.Curve.Value, name, c => Data("float64", c)),
        // One g, s pair per cloud point.
        "phasor_cloud" => From(graph.PhasorMap.Map.Value, name, f => new WireArray("float64", [f.Cloud.Length, 2],
            Bytes(f.Cloud.SelectMany(c => new[] { c.G, c.S }).ToArray()))),
        "phasor_density" => From(graph.PhasorDensity.Density.Value, name, d =>
            new WireArray("float32", [d.Height, d.Width], Bytes(d.Counts))),
        _ => throw new ArgumentException($"No array named '{name}'"),
    };

    /// <summary>Reads a value the graph holds; a value not computed yet is a state the caller can change.</summary>
    private static WireArray From<T>(T value, string name, Func<T, WireArray> read) where T : class =>
        read(value ?? throw new InvalidOperationException($"The analysis has no {name} yet"));

    private static WireArray Image(int[] pixels, int width, int height) => new("int32", [height, width], Bytes(pixels));

    private static WireArray Image(float[] pixels, int width, int height) => new("float32", [height, width], Bytes(pixels));

    /// <summary>One page per component.</summary>
    private static WireArray Image(float[][] pages, int width, int height) =>
        new("float32", [pages.Length, height, width], Bytes(pages.SelectMany(page => page).ToArray()));

    /// <summary>Colour pixels as height by width by RGBA bytes.</summary>
    private static WireArray Colours(ArgbColor[] pixels, int width, int height)
    {
        var data = new byte[4 * pixels.Length];
        for (var i = 0; i < pixels.Length; i++)
        {
            data[4 * i] = (byte)pixels[i].Red;
            data[4 * i + 1] = (byte)pixels[i].Green;
            data[4 * i + 2] = (byte)pixels[i].Blue;
            data[4 * i + 3] = (byte)pixels[i].Alpha;
        }
        return new("uint8", [height, width, 4], data);
    }

    private static WireArray Data<T>(string dtype, T[] values) where T : struct => new(dtype, [values.Length], Bytes(values));

    private static byte[] Bytes<T>(T[] values) where T : struct => MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
}
