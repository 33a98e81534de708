namespace Dravario.One.Flim;

/// <summary>
/// A drag on one of a frame's regions: the region's outline as the drag has it now.
/// </summary>
public sealed record RegionDrag(int Frame, int Region, RegionOutline Outline);
