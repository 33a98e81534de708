using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// The memoization key for frame moments: the recording, the span, the model, and the detection window that
/// built the incoming row. Two rows over the same span but different windows are the same pixel through
/// different lenses, and must be different keys.
/// </summary>
public sealed record MomentsKey(FrameKey Frame, FlimModel Model, DtRange DtRange, FlimPhasor Settings) : IFrameKeyed
{
    /// <summary>
    /// Moments keys name no row, so the keeper drops them only when their span disappears.
    /// </summary>
    public ResultRow? Row => null;
}

/// <summary>
/// Accumulated moments per frame per delay channel, at one resolution over one span of one recording,
/// together with the sampling parameters they were taken with.
/// </summary>
public sealed record PhasorMoments(Sorted2DPhasors Moments, int Width, int Height, int From, int Channels,
    double Step, double Omega, string PeriodSource, int Harmonic);

/// <summary>
/// Remaps an intensity image onto the turned grid given by an orientation.
/// </summary>
public sealed class OrientBot : Bot
{
    public readonly Input<PhotonImage?> Image;
    public readonly Input<Orientation> Orientation;
    public readonly Output<PhotonImage?> Turned;

    public OrientBot()
    {
        Image = AddInput<PhotonImage?>("image");
        Orientation = AddInput<Orientation>("orientation");
        Turned = AddOutput<PhotonImage?>("turned");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        PhotonImage? image = Image.Value;
        // A null image passes through as null, and the orientation is not read.
        Turned.Set(image is null ? null : Turn(image, Orientation.Value, cancellationToken));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Remaps a counted intensity image onto the turned grid, keeping its total.
    /// </summary>
    public static PhotonImage Turn(PhotonImage image, Orientation way, CancellationToken token = default)
    {
        var (photons, width, height) = Turn(image.Photons, image.Width, image.Height, way, token);
        // Only positions move, so the source total carries over unchanged.
        return new PhotonImage(width, height, photons, image.Total);
    }

    /// <summary>
    /// Remaps per-pixel values onto the turned grid. Pixel (sx, sy) of the source lands at (tx, ty) of the
    /// target by the transpose, then the two mirrors, applied in that order.
    /// </summary>
    public static (T[] Values, int Width, int Height) Turn<T>(T[] from, int width, int height, Orientation way,
        CancellationToken token)
    {
        // A transpose swaps the two axes of the target grid.
        int across = width, down = height;
        int mx, my;

        if (way.Transposed)
        {
            mx = height;
            my = width;
            down = across;
            // mx here is only a temporary holding the source height while the two sizes swap.
            across = mx;
        }
        else
        {
            mx = width;
            my = height;
        }

        // The target has the same length as the source, because a turn only permutes pixels.
        // from.Length is taken to equal width times height.
        var to = new T[from.Length];
        // Each source row is written by exactly one chunk, and every target cell receives exactly
        // one source pixel. The chunks therefore never write the same slot, and no locking is
        // needed.
        ParallelRows.For(height, width, token, (first, last) =>
        {
            for (int sy = first; sy < last; sy++)
                for (int sx = 0; sx < width; sx++)
                {
                    // The target coordinate: apply the transpose first, then the mirrors.
                    int tx, ty;

                    if (!way.Transposed)
                    {
                        tx = sx;
                        ty = sy;
                    }
                    else
                    {
                        tx = sy;
                        ty = sx;
                    }

                    // The mirrors work on target coordinates, so they must come after the
                    // transpose. Reversing the order would mirror the wrong axis on a transposed
                    // turn.
                    if (way.MirroredAcross)
                        tx = across - 1 - tx;

                    if (way.MirroredDown)
                        ty = down - 1 - ty;

                    // The target is row-major with stride across, not the source width.
                    to[ty * across + tx] = from[sy * width + sx];
                }
        });
        return (to, across, down);
    }
}

/// <summary>Remaps an image on the turned grid; the data is unchanged, only where each value lives.</summary>
public sealed class OrientEnhancedBot : Bot
{
    public readonly Input<EnhancedImage?> Image;
    public readonly Input<Orientation> Orientation;
    public readonly Output<EnhancedImage?> Turned;

    public OrientEnhancedBot()
    {
        Image = AddInput<EnhancedImage?>("image");
        Orientation = AddInput<Orientation>("orientation");
        Turned = AddOutput<EnhancedImage?>("turned");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        EnhancedImage? image = Image.Value;

        if (image is null)
        {
            Turned.Set(null);
            return Task.CompletedTask;
        }

        // The same per-pixel remap as intensity images, so enhanced and intensity images turned
        // the same way stay pixel-aligned.
        var (values, width, height) = OrientBot.Turn(image.Values, image.Width, image.Height,
            Orientation.Value, cancellationToken);
        Turned.Set(new EnhancedImage(width, height, values));
        return Task.CompletedTask;
    }
}

/// <summary>Remaps a lifetime map on the turned grid; one value is one pixel's lifetime, nothing else.</summary>
public sealed class OrientLifetimeBot : Bot
{
    public readonly Input<LifetimeImage?> Lifetime;
    public readonly Input<Orientation> Orientation;
    public readonly Output<LifetimeImage?> Turned;

    public OrientLifetimeBot()
    {
        Lifetime = AddInput<LifetimeImage?>("lifetime");
        Orientation = AddInput<Orientation>("orientation");
        Turned = AddOutput<LifetimeImage?>("turned");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        LifetimeImage? image = Lifetime.Value;

        if (image is null)
        {
            Turned.Set(null);
            return Task.CompletedTask;
        }

        // Lifetimes use the same remap, keeping them aligned with the turned intensity image.
        var (values, width, height) = OrientBot.Turn(image.Lifetime, image.Width, image.Height,
            Orientation.Value, cancellationToken);
        Turned.Set(new LifetimeImage(width, height, values));
        return Task.CompletedTask;
    }
}
