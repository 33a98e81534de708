using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;
using Dravario.Runtime.Collections;

namespace Dravario.One.Flim;

/// <summary>
/// Draws the fitted picture in the oriented frame without a map, while the map of the saved
/// result is not held yet or a frame or region is being dragged.
///
/// Reports nothing when the display is not set to fitted, when the image, the turned image
/// or the lifetime is missing, or when the map is already held.
/// </summary>
public sealed class QuickPictureBot : Bot
{
    /// <summary>The intensities being drawn.</summary>
    public readonly Input<PhotonImage> Image;

    /// <summary>The intensities the fitted picture shows, turned through the view's
    /// rotation and flips.</summary>
    public readonly Input<PhotonImage> Turned;

    /// <summary>The lifetimes left in the data.</summary>
    public readonly Input<LifetimeImage> Lifetime;

    /// <summary>How the image is toned. Needs a lifetime too.</summary>
    public readonly Input<FlimDisplay> Display;

    /// <summary>The photon histogram the intensity window comes from.</summary>
    public readonly Input<Histogram> Photons;

    /// <summary>The number of components.</summary>
    public readonly Input<int> Components;

    /// <summary>The enhanced image the data should be seen through, if any.</summary>
    public readonly Input<EnhancedImage> Enhanced;

    /// <summary>The frame the map key is made for.</summary>
    public readonly Input<FrameKey> Frame;

    /// <summary>The saved result.</summary>
    public readonly Input<ResultRow> Saved;

    /// <summary>The result rows.</summary>
    public readonly Input<ValueList<ResultRow>> Rows;

    /// <summary>The response the map is fitted with.</summary>
    public readonly Input<ResponseDecay> Response;

    /// <summary>The photons the map is fitted from.</summary>
    public readonly Input<int> MapPhotons;

    /// <summary>The frame drag in progress.</summary>
    public readonly Input<FrameDrag> Drag;

    /// <summary>The region drag in progress.</summary>
    public readonly Input<RegionDrag> RegionDrag;

    /// <summary>The span of frames.</summary>
    public readonly Input<FrameSpan> Span;

    /// <summary>The picture to draw.</summary>
    public readonly Output<FlimPicture> Picture;

    public QuickPictureBot()
    {
        // The map is not an input of its own: it is looked up among the held maps with
        // the same key as MapBot uses.
        Image = AddInput<PhotonImage>("image");
        Turned = AddInput<PhotonImage>("turned");
        Lifetime = AddInput<LifetimeImage>("lifetime");
        Display = AddInput<FlimDisplay>("display");
        Photons = AddInput<Histogram>("photons");
        Components = AddInput<int>("components");
        Enhanced = AddInput<EnhancedImage>("enhanced");
        Frame = AddInput<FrameKey>("frame");
        Saved = AddInput<ResultRow>("saved");
        Rows = AddInput<ValueList<ResultRow>>("rows");
        Response = AddInput<ResponseDecay>("response");
        MapPhotons = AddInput<int>("map photons");
        Drag = AddInput<FrameDrag>("drag");
        RegionDrag = AddInput<RegionDrag>("region drag");
        Span = AddInput<FrameSpan>("span");
        Picture = AddOutput<FlimPicture>("picture");
    }

    /// <summary>The maps already held, looked up by their key.</summary>
    public Memo<object, object> Held { get; set; }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        // Any missing piece, or a held map that the full picture bot can draw, clears this picture
        // instead of drawing a stale one.
        if (Display.Value is not { Mode: FlimMode.Fitted } display
            || Image.Value is not { } image
            || Turned.Value is not { } shown
            || Lifetime.Value is not { } lifetimeImage
            || MapHeld())
        {
            Picture.Set(null);
            return Task.CompletedTask;
        }

        // The lifetimes are turned the same way the shown image is.
        (float[] lifetime, int width, int height) =
            OrientBot.Turn(lifetimeImage.Lifetime, lifetimeImage.Width, lifetimeImage.Height, display.Orientation,
                cancellationToken);
        // No map is passed, so the fitted mode draws clear tiles only.
        Picture.Set(PictureBot.Draw(shown, new LifetimeImage(width, height, lifetime),
            display, Photons.Value, LifetimeHistogramBot.Of(lifetimeImage, image), map: null,
            cancellationToken, components: Components.Value, enhanced: Enhanced.Value));

        return Task.CompletedTask;
    }

    /// <summary>Whether the map of the saved result is already held while nothing is being
    /// dragged; the picture is then not drawn here.</summary>
    private bool MapHeld() =>
        !LiveFitBot.Dragged(Drag.Value, RegionDrag.Value, Saved.Value, Span.Value)
        && Frame.Value is { } frame
        && Saved.Value is { } saved
        && Held?.Get(new MapKey(frame, saved, MapBot.Siblings(Rows.Value, saved),
            Response.Value, MapPhotons.Value)) is FitMap;
}
