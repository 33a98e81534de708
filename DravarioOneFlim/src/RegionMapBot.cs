using System.Threading;
using System.Threading.Tasks;
using Dravario.Forky;

namespace Dravario.One.Flim;

/// <summary>
/// Builds the region map from the outlines and the recording's positions, and only when
/// there are outlines and a recording.
/// </summary>
public sealed class RegionMapBot : Bot
{
    /// <summary>The frame's own outlines, or nothing when the frame has none.</summary>
    public readonly Input<ValueList<RegionOutline>> Outlines;

    /// <summary>The recording the outlines are read over; nothing when its file is missing.</summary>
    public readonly Input<Recording> Recording;

    /// <summary>The map; nothing when the frame has no regions or the recording is missing.</summary>
    public readonly Output<RegionMap> Map;

    public RegionMapBot()
    {
        Outlines = AddInput<ValueList<RegionOutline>>("outlines");
        Recording = AddInput<Recording>("recording");
        Map = AddOutput<RegionMap>("map");
    }

    protected override Task RunBot(CancellationToken cancellationToken)
    {
        // An empty outline list counts as no regions; the map is built only when there are regions
        // and a recording.
        RegionMap map = Outlines.Value is { Count: > 0 } regions && Recording.Value is { } recording
            ? RegionMap.Build(regions, recording.Positions)
            : null;

        Map.Set(map);
        return Task.CompletedTask;
    }
}
