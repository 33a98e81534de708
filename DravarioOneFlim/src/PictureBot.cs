using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Runtime;
using Dravario.Runtime.Colors;

namespace Dravario.One.Flim;

/// <summary>
/// Draws a FLIM data set into a <see cref="FlimPicture"/>: the fluorescence intensities
/// through the photon palette, recoloured by lifetime through the fluorescent-lifetime
/// wheel when the display asks for it. The data's own bytes are never touched.
/// </summary>
public sealed class PictureBot : Bot
{
    /// <summary>The hues the fluorescent-lifetime wheel is cut into when lifetime is on.</summary>
    public const int Hues = 256;
    /// <summary>The brightness levels the wheel is cut into.</summary>
    public const int Levels = 256;

    /// <summary>The intensities being drawn.</summary>
    public readonly Input<PhotonImage> Image;
    /// <summary>The lifetimes left in the data.</summary>
    public readonly Input<LifetimeImage> Lifetime;
    /// <summary>How the image is toned. Needs a lifetime too.</summary>
    public readonly Input<FlimDisplay> Display;
    /// <summary>The photon histogram the intensity window comes from.</summary>
    public readonly Input<Histogram> Photons;
    /// <summary>The lifetime histogram the lifetime window comes from.</summary>
    public readonly Input<Histogram> Lifetimes;
    /// <summary>The maps the tiles under the picture are drawn from, when any are worth drawing.</summary>
    public readonly Input<FitMap> Map;
    /// <summary>The phasor the cursors on the picture are read from.</summary>
    public readonly Input<PhasorMap> Phasors;
    /// <summary>Whether a fit is running; its tiles are left clear until it is done.</summary>
    public readonly Input<bool> Fitting;
    /// <summary>The number of components, used when there is no map.</summary>
    public readonly Input<int> Components;
    /// <summary>The enhanced image the data should be seen through; null to show the data
    /// as it is.</summary>
    public readonly Input<EnhancedImage> Enhanced;
    /// <summary>The enhanced data's map, drawn in place of drawing its own; null to draw the
    /// data's own map instead.</summary>
    public readonly Input<FitMap> EnhancedMap;

    /// <summary>The picture.</summary>
    public readonly Output<FlimPicture> Picture;

    public PictureBot()
    {
        Image = AddInput<PhotonImage>("image");
        Lifetime = AddInput<LifetimeImage>("lifetime");
        Display = AddInput<FlimDisplay>("display");
        Photons = AddInput<Histogram>("photons");
        Lifetimes = AddInput<Histogram>("lifetimes");
        Map = AddInput<FitMap>("map");
        Phasors = AddInput<PhasorMap>("phasors");
        Fitting = AddInput<bool>("fitting");
        Components = AddInput<int>("components");
        Enhanced = AddInput<EnhancedImage>("enhanced");
        EnhancedMap = AddInput<FitMap>("enhanced map");
        Picture = AddOutput<FlimPicture>("picture");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        Picture.Set(Image.Value is { } image && Display.Value is { } display
            ? Draw(image, Lifetime.Value, display, Photons.Value, Lifetimes.Value, Map.Value,
                cancellationToken, Phasors.Value, Fitting.Value, Components.Value, Enhanced.Value,
                EnhancedMap.Value)
            : null);

        return Task.CompletedTask;
    }

    /// <summary>Draws the picture, pixel by pixel over the whole frame.</summary>
    public static FlimPicture Draw(PhotonImage image, LifetimeImage lifetime, FlimDisplay display,
        Histogram photonsHistogram, Histogram lifetimesHistogram, FitMap map,
        CancellationToken cancellationToken,
        PhasorMap phasors = null, bool fitting = false, int components = 0,
        EnhancedImage enhanced = null, FitMap enhancedMap = null)
    {
        // The length of the intensities is the frame size; every other per-pixel array is checked
        // against it before it is used.
        int length = image.Photons.Length;
        // The enhanced values replace the photons only when they cover exactly the same pixels; a
        // length mismatch falls back to the raw intensities.
        float[] values = enhanced is { Values.Length: var valued } && valued == length
            ? enhanced.Values : null;
        // A window set by hand wins; otherwise it comes from the photon histogram, or from the
        // enhanced values themselves when those are what is drawn.
        PhotonWindow photons = display.Photons
            ?? (values is null
                ? Window(photonsHistogram, display.Contrast)
                : EnhancedWindow(values, display.Contrast));
        var tone = new ToneCurve(photons.From, photons.To, display.Log, display.Gamma);

        // The lifetime window comes from the lifetimes' own histogram when nothing is set
        // by hand.
        TimeWindow? lifetimes = lifetime is not null
            ? display.Lifetime ?? (lifetimesHistogram is null
                ? null
                : new TimeWindow(lifetimesHistogram.AutoFrom, lifetimesHistogram.AutoTo))
            : null;

        var pixels = new ArgbColor[length];
        int width = image.Width;
        // Hue is used only in lifetime-coloured modes and only when a lifetime window could be
        // found; otherwise every row is toned gray.
        var hue = display.Mode is not FlimMode.Intensity
            && display.Mode is not FlimMode.Cursors
            && lifetimes is { } window && lifetime.Lifetime.Length == length
            ? (lifetime.Lifetime, window)
            : ((float[], TimeWindow)?)null;
        // Cursor labels are taken only when there is one per pixel, so indexing them by pixel
        // below stays in range.
        var cursors = display.Mode is FlimMode.Cursors
            && phasors?.Labels is { } labels && labels.Length == length ? labels : null;

        // Rows are toned in parallel; each call writes only its own run of pixels, so the shared
        // array needs no locking.
        ParallelRows.For(image.Height, width, cancellationToken, ToneRows);

        // A map of a size other than the one being drawn is not drawn.
        FitMap published = map is { } m && m.Width == image.Width && m.Height == image.Height
            ? m : null;
        // The enhanced map is used only if the data's own map is usable too; otherwise the data's
        // map, or nothing, is drawn.
        FitMap held = enhancedMap is { } hm
            && published is not null && hm.Width == image.Width && hm.Height == image.Height
            ? hm : published;

        // Without a usable map the tile count falls back to the components input, so tiles can
        // still be laid out clear.
        int count = published?.Lifetimes.Length ?? components;
        // While a fit runs, the map is withheld so every tile is drawn clear.
        AmplitudeTile[] tiles = display.Mode is FlimMode.Fitted
            ? Tiles(fitting ? null : held, count, length, display)
            : [];
        return new FlimPicture(image, lifetime, pixels, photons, lifetimes)
        {
            Map = display.Mode is FlimMode.Fitted ? map : null,
            Phasors = display.Mode is FlimMode.Phasor or FlimMode.Cursors ? phasors : null,
            Tiles = tiles,
            Components = display.Mode is FlimMode.Fitted ? count : 0,
        };

        void ToneRows(int first, int last)
        {
            // Rows first to last map to the flat pixel run from first*width for (last-first)*width
            // pixels; for example, rows 2 to 5 at width 100 give pixels 200 to 499.
            int from = first * width, n = (last - first) * width;
            if (values is null)
                Tone(image.Photons, from, n, tone, hue, pixels.AsSpan(from, n));
            else
                Tone(values, from, n, tone, hue, pixels.AsSpan(from, n));

            if (cursors is null) return;

            for (int at = from; at < from + n; at++)
            {
                // Label zero means no cursor; other labels are 1-based indexes into the phasor's
                // cursors.
                if (cursors[at] == 0) continue;

                // The label's tint, with some brightness of its own underneath so the
                // photons are still seen.
                ArgbColor tint = phasors.Cursors[cursors[at] - 1].Tint;
                // This maps the gray red channel 0..255 onto 64..255, so even dark pixels keep a
                // quarter of the tint; for example, 0 gives 64 and 255 gives 255.
                int level = 64 + pixels[at].Red * 191 / 255;
                pixels[at] = new ArgbColor(255, tint.Red * level / 255, tint.Green * level / 255,
                    tint.Blue * level / 255);
            }
        }
    }

    /// <summary>Tones one run of pixels through the gray palette, or by lifetime through
    /// the hue wheel when there is a hue.</summary>
    private static void Tone<T>(T[] brightness, int from, int n, ToneCurve tone,
        (float[], TimeWindow)? hue, Span<ArgbColor> pixels) where T : INumber<T>
    {
        var values = new ReadOnlySpan<T>(brightness, from, n);
        // With a hue, the lifetimes, cut to the same run, pick the hue within the window, and
        // brightness picks the level in the Hues by Levels wheel.
        if (hue is { } shade)
        {
            var (lifetimes, window) = shade;
            PaletteExtension.ApplyTone<float, T, ArgbColor>(new ReadOnlySpan<float>(lifetimes, from, n),
                window.From, window.To, values, tone,
                new ReadOnlySpan2D<ArgbColor>(HueByBrightness, Hues, Levels), pixels);
            return;
        }

        PaletteExtension.ApplyTone<T, ArgbColor>(values, tone, Gray, pixels);
    }

    /// <summary>A window on the enhanced data: from zero up to the contrast's share of its
    /// biggest value, or to its 96th percentile when no contrast is set.</summary>
    public static PhotonWindow EnhancedWindow(float[] values, double? contrast)
    {
        float max = 0;
        foreach (float value in values)
            if (value > max) max = value;

        // All-zero or empty data gets a unit window so the tone curve never spans zero width.
        if (max <= 0) return new PhotonWindow(0, 1);

        if (contrast is { } cut) return new PhotonWindow(0, cut * max);

        // Values are binned into 512 bins over zero to max; the Min keeps the max itself, which
        // would index 512, in the last bin.
        long[] counts = new long[512];
        foreach (float value in values)
            if (value > 0) counts[Math.Min(511, (int)(value / max * 512))]++;

        return new PhotonWindow(0, global::Dravario.One.Flim.Percentiles.Value(counts, 0, max, 0.96, false));
    }

    /// <summary>One tile per component the display is being asked about; clear tiles
    /// when there is no map to draw them from.</summary>
    private static AmplitudeTile[] Tiles(FitMap map, int count, int length, FlimDisplay display)
    {
        return Enumerable.Range(0, count)
            .Where(k => (display.Amplitudes & (1 << k)) != 0)
            .Select(k =>
            {
                if (map is null)
                    return new AmplitudeTile(k, Clear.GetOrAdd(length, static n => new ArgbColor[n]),
                        null, null);

                var pixels = new ArgbColor[length];
                var (histogram, window) = DrawAmplitude(map, k, display, pixels);
                return new AmplitudeTile(k, pixels, histogram, window);
            })
            .ToArray();
    }

    /// <summary>The gray palette the amplitude tiles are drawn through.</summary>
    public static ArgbColor[] Gray { get; } = Palettes.Cet("L1");

    /// <summary>The hue wheel the lifetimes are drawn through, by brightness.</summary>
    public static ArgbColor[] HueByBrightness { get; } =
        Palettes.HueByBrightness(Palettes.Sample(Palettes.Spectrum(), Hues), Levels);

    private static readonly ConcurrentDictionary<int, ArgbColor[]> Clear = new();

    /// <summary>One component's amplitudes, toned into <paramref name="pixels"/>.</summary>
    public static (Histogram Histogram, PhotonWindow Window) DrawAmplitude(FitMap map,
        int component, FlimDisplay display, Span<ArgbColor> pixels)
    {
        float[] amplitudes = map.Amplitudes[component];
        var values = new float[pixels.Length];
        for (int k = 0; k < values.Length; k++)
            if (amplitudes[k] > 0) values[k] = amplitudes[k];

        Histogram histogram = Percentiles(values);
        PhotonWindow window = display.AmplitudeWindow(component)
            ?? Window(histogram, display.Contrast);

        var tone = new ToneCurve(window.From, window.To, display.Log, display.Gamma);
        Tone(values, 0, values.Length, tone, null, pixels);

        return (histogram, window);
    }

    /// <summary>An amplitude's own histogram, of nonzeros, with its marks.</summary>
    private static Histogram Percentiles(float[] values)
    {
        float max = 0;
        foreach (float value in values)
            if (value > max) max = value;

        // The top is at least 1, so an all-zero amplitude still gives a nonempty range.
        int hi = Math.Max(1, (int)Math.Ceiling(max));
        // Capped at 512 bins; smaller maxima get one bin per whole unit, for example max 9.3 gives
        // hi 10 and 11 bins.
        int length = Math.Min(hi + 1, 512);
        var counts = new long[length];
        foreach (float value in values)
            if (value > 0) counts[Math.Min(length - 1, (int)((long)value * length / (hi + 1)))]++;

        return global::Dravario.One.Flim.Percentiles.Of(counts, 0, hi + 1, 0.2, 0.96);
    }

    /// <summary>The display window a histogram gives: its own marks, or up to what the
    /// contrast slider asks for.</summary>
    private static PhotonWindow Window(Histogram histogram, double? contrast) => histogram is not null
        ? new(histogram.AutoFrom,
            contrast is { } cut
                ? Math.Max(cut * (histogram.To - 1), histogram.AutoFrom + 1)
                : histogram.AutoTo)
        : new(0, 1);
}
