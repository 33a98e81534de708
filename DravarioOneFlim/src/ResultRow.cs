namespace Dravario.One.Flim;

/// <summary>
/// One row of the results table: a frame's own fit (<see cref="Region"/> -1) or one of its
/// regions', and whether it no longer matches what it was fitted on.
/// </summary>
public sealed record ResultRow(int Frame, int Region, string Name, FlimResult? Result, bool Stale);
