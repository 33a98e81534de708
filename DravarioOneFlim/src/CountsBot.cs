using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// The photons of each pixel of the sorted frame, held under the frame's <see cref="CountsKey"/>;
/// nothing without a sorted frame.
/// </summary>
public sealed class CountsBot : Bot
{
    public readonly Input<Sorted2D<ushort>?> Sorted;
    public readonly Input<FrameKey?> Frame;
    public readonly Output<PhotonImage?> Image;

    /// <summary>The shared memo the counts are kept in; null keeps nothing.</summary>
    public Memo<object, object>? Held { get; set; }

    public CountsBot()
    {
        Sorted = AddInput<Sorted2D<ushort>?>("sorted");
        Frame = AddInput<FrameKey?>("frame");
        Image = AddOutput<PhotonImage?>("image");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        if (Sorted.Value is not { } sorted)
        {
            Image.Set(null);
            return Task.CompletedTask;
        }

        // Without a frame there is no key, so the counts are made every run and never held.
        var key = Frame.Value is { } frame ? new CountsKey(frame) : null;
        if (key is not null && Held?.Get(key) is PhotonImage held)
        {
            Image.Set(held);
            return Task.CompletedTask;
        }

        var image = Count(sorted);
        if (key is not null)
            Held?.Put(key, image);
        Image.Set(image);
        return Task.CompletedTask;
    }

    /// <summary>Each pixel's photon count: the length of its run in the sorted values.</summary>
    public static PhotonImage Count(Sorted2D<ushort> sorted)
    {
        int width = sorted.XBins, height = sorted.YBins;
        var offsets = sorted.Offsets.ArraySegment;
        var photons = new int[width * height];
        long total = 0;
        for (int i = 0; i < photons.Length; i++)
            total += photons[i] = offsets[i + 1] - offsets[i];
        return new PhotonImage(width, height, photons, total);
    }
}
