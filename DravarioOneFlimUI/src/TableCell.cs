using Avalonia.Media;

namespace Dravario.One.Flim.UI;

/// <summary>One swatch of a phasor cursor's row: what its button exports, and the colour it shows.</summary>
public sealed record TableCell(object Hex, IBrush PseudoColor);
