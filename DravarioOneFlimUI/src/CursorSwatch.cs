using Avalonia.Media;

namespace Dravario.One.Flim.UI;

/// <summary>
/// Pairs a cursor's hex color string with the <see cref="IBrush"/> the renderer uses to draw it.
/// The two are kept in sync by <see cref="CursorSwatches"/>; consumers that need both values
/// (e.g. list swatches) take them from the same record instead of re-deriving the brush at every
/// binding site. Hex is also the colour the grinder ingests per cursor — the brush is computed
/// from the same bytes so the canvas marker, the compact dot, and the grinder all agree.
/// </summary>
/// <param name="Hex">
/// Lower-case "#rrggbb" string. Sourced from <see cref="PhasorCursor.Colors"/> so palette
/// (Tol Contrast/IBM) and the custom-color editor take effect inside the same
/// reactive pipeline.
/// </param>
/// <param name="Brush">An opaque <see cref="SolidColorBrush"/> built from <paramref name="Hex"/>.</param>
public sealed record CursorSwatch(string Hex, IBrush Brush);
