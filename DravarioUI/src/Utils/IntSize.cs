namespace Dravario.UI.Utils;

/// <summary>
/// A size in whole pixels.
/// </summary>
public readonly record struct IntSize(int Width, int Height);
