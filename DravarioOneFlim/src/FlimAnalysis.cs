using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;

namespace Dravario.One.Flim;

/// <summary>
/// The analysis of a TCSPC-FLIM recording - what it settled to read, and how far the reading
/// reached.
/// </summary>
/// <remarks>
/// This type holds the settings of the analysis: the recording, the pixel size, the TDC channel,
/// the inter-arrival range, the frames, the map floor, the preview, the fit model, the display
/// and the phasor projection.
/// </remarks>
/// <param name="Recording">The recording to analyse.</param>
/// <param name="PixelSize">
/// The edge of a pixel - the unit allocation organises the photons in. It defaults
/// to <see cref="DefaultPixelSize"/>.
/// </param>
public sealed record FlimAnalysis(
    RecordingReference Recording,
    int PixelSize = FlimAnalysis.DefaultPixelSize)
{
    /// <summary>
    /// The edge of a pixel, the default of <see cref="PixelSize"/>.
    /// </summary>
    public const int DefaultPixelSize = 8;
    /// <summary>
    /// The fewest photons a pixel must hold for its decay to be worth a fit.
    /// </summary>
    public const int FewestMapPhotons = 3;
    /// <summary>
    /// The default of <see cref="MapPhotons"/>.
    /// </summary>
    public const int DefaultMapPhotons = 10;

    /// <summary>
    /// The recording's TDC channel.
    /// </summary>
    public int TdcChannel { get; init; } = 1;

    /// <summary>The range of inter-arrival time kept for the analysis.</summary>
    public DtRange DtRange { get; init; }

    /// <summary>
    /// The frames being analysed, in acquisition order; the single implicit whole-recording
    /// frame by default.
    /// </summary>
    public ValueList<FlimFrame> Frames { get; init; } = FlimFrame.Whole;

    /// <summary>
    /// How many photons the pixel a frame's parameter map reads must hold.
    /// </summary>
    public int MapPhotons { get; init; } = DefaultMapPhotons;

    /// <summary>The preview of the analysis.</summary>
    public FlimPreview Preview { get; init; } = new();

    /// <summary>
    /// The fit for a whole-selection estimate. <see cref="ModelOf(int, int)"/> is the model a
    /// frame is fit with - its own when <see cref="FlimFrame.Model"/> is set, this one otherwise;
    /// <see cref="WithModel"/> knows the difference.
    /// </summary>
    public FlimModel Model { get; init; } = new();

    /// <summary>
    /// The look of the photon-decay graph.
    /// </summary>
    public FlimDisplay Display { get; init; } = new();

    /// <summary>
    /// The phasor projection's settings - the harmonic, the laser period, the minimum photon
    /// count, and its cursors.
    /// </summary>
    public FlimPhasor Phasor { get; init; } = new();

    /// <summary>
    /// The fault a map reading below <see cref="FewestMapPhotons"/> says, or nothing.
    /// </summary>
    internal static string? MapPhotonsFault(int photons) => photons >= FewestMapPhotons ? null
        : $"mapped from {photons} photons, under {FewestMapPhotons}";

    /// <summary>
    /// The model frame <paramref name="frame"/> is fit with - the region's own model when it
    /// carries one, else the frame's own, else <see cref="Model"/>.
    /// </summary>
    public FlimModel ModelOf(int frame, int region) => ModelOf(Frames, Model, frame, region);

    /// <summary>
    /// The same read over <paramref name="frames"/> and <paramref name="model"/> themselves.
    /// </summary>
    /// <returns>
    /// The region's own model, else the frame's own model, else <paramref name="model"/>.
    /// </returns>
    public static FlimModel? ModelOf(
        ValueList<FlimFrame> frames,
        FlimModel? model,
        int frame,
        int region)
    {
        // An out-of-range frame, including -1, reads the shared model instead of throwing. A
        // selection that no longer exists still gets a model.
        if (frame < 0 || frame >= frames.Count) return model;

        var cell = frames[frame];
        // A region index out of range, such as -1, means the frame level itself. A region that is
        // in range but has no model gives null here, so the read falls through to the frame.
        var best = region >= 0 && region < cell.Regions.Count
            ? cell.Regions[region].Model : null;
        // The precedence is region, then frame, then shared. For example, if region 2 has no model
        // but frame 0 has one, ModelOf(0, 2) gives frame 0's model. The result is null only when
        // every level is null.
        return best ?? cell.Model ?? model;
    }

    /// <summary>
    /// Whether <paramref name="frame"/> carries its own model - the region's, when
    /// <paramref name="region"/> is given and in range.
    /// </summary>
    public static bool OwnsModel(ValueList<FlimFrame> frames, int frame, int region)
        => frame >= 0 && frame < frames.Count
            && (region >= 0 && region < frames[frame].Regions.Count
                    ? frames[frame].Regions[region].Model : frames[frame].Model) is not null;

    /// <summary>
    /// The analysis with the model frame <paramref name="frame"/> is fit with changed by
    /// <paramref name="change"/> - the region's own model when <paramref name="region"/> names
    /// one that has one, the frame's own otherwise; failing both, the root <see cref="Model"/>.
    /// </summary>
    public FlimAnalysis WithModel(int frame, int region, Func<FlimModel, FlimModel> change)
    {
        // The frame index is checked before Frames is indexed. A bad index goes straight to the
        // root model.
        if (frame >= 0 && frame < Frames.Count)
        {
            var cell = Frames[frame];
            // A region is edited only when it already owns a model. A region without one falls
            // through to its frame, so an edit never creates an own model. Only WithOwnModel
            // creates one.
            if (region >= 0 && region < cell.Regions.Count
                && cell.Regions[region].Model is { } regionModel)
                return WithFrame(frame, cell with
                {
                    Regions = new ValueList<FlimRegion>(cell.Regions.Select((value, position)
                        => position == region ? value with { Model = change(regionModel) } : value)),
                });

            // This is reached when the region is out of range or carries no model of its own. The
            // frame's own model takes the edit in place of the shared one.
            if (cell.Model is { } own)
                return WithFrame(frame, cell with { Model = change(own) });
        }

        // This is reached by an out-of-range frame, or by a frame and region with no own model.
        // Changing the root model changes every frame and region that inherits it, not only the
        // selected one.
        return this with { Model = change(Model) };
    }

    /// <summary>
    /// The analysis with frame <paramref name="frame"/> given its own model - the current
    /// <see cref="ModelOf(int, int)"/> of that cell - or stripped back to the shared one;
    /// with <paramref name="region"/> the region instead of the frame.
    /// </summary>
    /// <remarks>
    /// Out of range, the analysis is returned unchanged.
    /// </remarks>
    public FlimAnalysis WithOwnModel(int frame, int region, bool own)
    {
        // Out of range, the analysis is returned unchanged. Nothing falls back to the shared
        // model, unlike WithModel.
        if (frame < 0 || frame >= Frames.Count) return this;

        var cell = Frames[frame];
        // An in-range region always wins here. The frame's own model is left as it is, even when
        // the region is being turned off.
        if (region >= 0 && region < cell.Regions.Count)
            return WithFrame(frame, cell with
            {
                Regions = new ValueList<FlimRegion>(cell.Regions.Select((value, position)
                    => position == region
                        ? value with { Model = own ? ModelOf(frame, region) : null } : value)),
            });

        // ModelOf(frame, -1) reads the frame's own model or else the shared one. Turning ownership
        // on therefore copies the model currently in effect, so the fit does not change. Turning
        // it off sets null, so the frame inherits again.
        return WithFrame(frame, cell with { Model = own ? ModelOf(frame, -1) : null });
    }

    /// <summary>
    /// The analysis with the shared model set to the one the selected frame is fit with, and
    /// every frame's and region's own model dropped.
    /// </summary>
    public FlimAnalysis WithModelForAll(int frame, int region) => this with
    {
        Model = ModelOf(frame, region),
        Frames = new ValueList<FlimFrame>(Frames.Select(f => f with
        {
            Model = null,
            Regions = new ValueList<FlimRegion>(
                f.Regions.Select(r => r with { Model = null })),
        })),
    };

    /// <summary>
    /// The own models of every frame and its regions.
    /// </summary>
    public IEnumerable<FlimModel> OwnModels => Frames
        .SelectMany(f => f.Regions.Select(r => r.Model).Prepend(f.Model))
        .OfType<FlimModel>();

    /// <summary>
    /// A copy whose only change is every model - the root, each frame's and each region's -
    /// run through <paramref name="change"/>.
    /// </summary>
    public FlimAnalysis MapModels(Func<FlimModel, FlimModel> change) => this with
    {
        Model = change(Model),
        Frames = new ValueList<FlimFrame>(Frames.Select(f => f with
        {
            Model = f.Model is { } own ? change(own) : null,
            Regions = new ValueList<FlimRegion>(f.Regions.Select(r => r with
            {
                Model = r.Model is { } regionModel ? change(regionModel) : null,
            })),
        })),
    };

    /// <summary>
    /// The analysis with frame <paramref name="frame"/> replaced by <paramref name="changed"/>
    /// and the rest kept.
    /// </summary>
    private FlimAnalysis WithFrame(int frame, FlimFrame changed) => this with
    {
        Frames = new ValueList<FlimFrame>(Frames.Select((value, position)
            => position == frame ? changed : value)),
    };
}
