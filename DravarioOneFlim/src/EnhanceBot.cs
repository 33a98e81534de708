using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>The key of a frame's counts enhanced by a model.</summary>
internal sealed record EnhanceKey(FrameKey Frame, string Model) : IFrameKeyed
{
    /// <inheritdoc />
    public ResultRow? Row => null;
}

/// <summary>The key of a per-pixel map's amplitudes enhanced by a model.</summary>
internal sealed record EnhanceMapKey(MapKey Map, string Model) : IFrameKeyed
{
    /// <inheritdoc />
    public FrameKey Frame => Map.Frame;

    /// <inheritdoc />
    public ResultRow? Row => Map.Row;
}

/// <summary>
/// The frame's counts as the enhancement model sees them, once they are held; until then the
/// enhancement is started and nothing is shown. Idle while not wanted or without a model.
/// </summary>
public sealed class EnhanceBot : Bot
{
    public readonly Input<PhotonImage?> Image;
    public readonly Input<bool> Wanted;
    public readonly Input<FrameKey?> Frame;
    /// <summary>Counts the enhancements that arrived; a change looks again.</summary>
    public readonly Input<int> Arrived;
    public readonly Output<EnhancedImage?> Enhanced;

    /// <summary>The shared memo the enhanced counts arrive in.</summary>
    public Memo<object, object>? Held { get; set; }

    /// <summary>The enhancement model's name; null when there is none.</summary>
    public string? Model { get; set; }

    /// <summary>Starts enhancing an image under a key; its result arrives in <see cref="Held"/>.</summary>
    public Action<object, PhotonImage>? Start { get; set; }

    public EnhanceBot()
    {
        Image = AddInput<PhotonImage?>("image");
        Wanted = AddInput<bool>("wanted");
        Frame = AddInput<FrameKey?>("frame");
        Arrived = AddInput<int>("arrived");
        Enhanced = AddOutput<EnhancedImage?>("enhanced");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        EnhancedImage? enhanced = null;
        if (Wanted.Value && Model is { } model && Image.Value is { } image && Frame.Value is { } frame)
        {
            var key = new EnhanceKey(frame, model);
            enhanced = Held?.Get(key) as EnhancedImage;
            if (enhanced is null)
                Start?.Invoke(key, image);
        }
        Enhanced.Set(enhanced);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The per-pixel map with its amplitudes enhanced, once held under the map's own key; until
/// then the enhancement is started and nothing is shown. Idle while not wanted or without a model.
/// </summary>
public sealed class EnhanceMapBot : Bot
{
    public readonly Input<FitMap?> Map;
    public readonly Input<bool> Wanted;
    public readonly Input<FrameKey?> Frame;
    public readonly Input<ResultRow?> Row;
    public readonly Input<ValueList<ResultRow>?> Rows;
    public readonly Input<ResponseDecay?> Response;
    public readonly Input<int> Photons;
    /// <summary>Counts the enhancements that arrived; a change looks again.</summary>
    public readonly Input<int> Arrived;
    public readonly Output<FitMap?> Enhanced;

    /// <summary>The shared memo the enhanced maps arrive in.</summary>
    public Memo<object, object>? Held { get; set; }

    /// <summary>The enhancement model's name; null when there is none.</summary>
    public string? Model { get; set; }

    /// <summary>Starts enhancing a map under a key; its result arrives in <see cref="Held"/>.</summary>
    public Action<object, FitMap>? Start { get; set; }

    public EnhanceMapBot()
    {
        Map = AddInput<FitMap?>("map");
        Wanted = AddInput<bool>("wanted");
        Frame = AddInput<FrameKey?>("frame");
        Row = AddInput<ResultRow?>("row");
        Rows = AddInput<ValueList<ResultRow>?>("rows");
        Response = AddInput<ResponseDecay?>("response");
        Photons = AddInput<int>("photons");
        Arrived = AddInput<int>("arrived");
        Enhanced = AddOutput<FitMap?>("enhanced");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        FitMap? enhanced = null;
        if (Wanted.Value && Model is { } model && Map.Value is { } map
            && Frame.Value is { } frame && Row.Value is { } row)
        {
            // The map's key as MapBot makes it, so a refit map is enhanced anew.
            var key = new EnhanceMapKey(
                new MapKey(frame, row, MapBot.Siblings(Rows.Value, row), Response.Value, Photons.Value), model);
            enhanced = Held?.Get(key) as FitMap;
            if (enhanced is null)
                Start?.Invoke(key, map);
        }
        Enhanced.Set(enhanced);
        return Task.CompletedTask;
    }
}
