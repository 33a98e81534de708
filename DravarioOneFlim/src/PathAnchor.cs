namespace Dravario.One.Flim;

/// <summary>
/// One anchor of a closed outline: a position and the two handles either side of it.
/// </summary>
public readonly record struct PathAnchor(DetectorPoint In, DetectorPoint At, DetectorPoint Out)
{
    /// <summary>
    /// A corner anchor at <paramref name="at"/>, with zero handles that collapse onto it.
    /// </summary>
    public static PathAnchor Corner(DetectorPoint at) => new(at, at, at);
}
