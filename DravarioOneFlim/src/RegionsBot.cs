using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// The outlines of the active frame's regions as they are to be seen: the frame's own
/// outline, except for a region that is being dragged, in which case there is the outline
/// as the drag has it now.
/// </summary>
public sealed class RegionsBot : Bot
{
    /// <summary>The frames.</summary>
    public readonly Input<ValueList<FlimFrame>> Frames;

    /// <summary>The active frame.</summary>
    public readonly Input<int> Active;

    /// <summary>The drag in progress, or nothing when there is none.</summary>
    public readonly Input<RegionDrag> Drag;

    /// <summary>The outlines the painting is drawn from, or nothing when there are no frames.</summary>
    public readonly Output<ValueList<RegionOutline>> Outlines;

    public RegionsBot()
    {
        Frames = AddInput<ValueList<FlimFrame>>("frames");
        Active = AddInput<int>("active");
        Drag = AddInput<RegionDrag>("drag");
        Outlines = AddOutput<ValueList<RegionOutline>>("outlines");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        ValueList<FlimFrame> frames = Frames.Value;

        // With no frames there are no outlines to show, and the output is cleared.
        if (frames is null || frames.Count <= 0)
        {
            Outlines.Set(null);
            return Task.CompletedTask;
        }

        // An out-of-range active index is clamped to the nearest frame instead of failing.
        int active = Math.Clamp(Active.Value, 0, frames.Count - 1);
        // A drag on another frame is ignored, so only the active frame's outlines follow it.
        RegionDrag drag = Drag.Value is { Frame: var at } d && at == active ? d : null;
        Outlines.Set(new ValueList<RegionOutline>(
            frames[active].Regions.Select((region, index) =>
                index == drag?.Region ? drag.Outline : region.Outline)));

        return Task.CompletedTask;
    }
}
