namespace Dravario.One.Flim;

/// <summary>
/// The clipboard payload of a region: its name and outline.
/// </summary>
/// <param name="Name">The region's name.</param>
/// <param name="Outline">The region's outline.</param>
public sealed record RegionClip(string Name, RegionOutline Outline);
