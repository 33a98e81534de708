using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Dravario.UI.Themes;

/// <summary>
/// The look every window shares: Fluent, plus the brush, icons and toggle themes the views name.
/// </summary>
public class DravarioTheme : Styles
{
    public DravarioTheme()
    {
        var fluent = new FluentTheme();
        Add(fluent);
        fluent.TryGetResource(typeof(ToggleButton), null, out var toggle);

        Resources["DravarioRed"] = new SolidColorBrush(Color.Parse("#D0213A"));
        Resources["GlyphToggleIconSize"] = 14d;
        // An arrow running into a bar, filled so a PathIcon can paint it.
        Resources["IconArrowRightToLine"] = StreamGeometry.Parse("M2,11 H13 V6.5 L18.5,12 L13,17.5 V13 H2 Z M20,4 H22 V20 H20 Z");
        // A square toggle that holds a glyph and nothing else.
        Resources["GlyphToggle"] = new ControlTheme(typeof(ToggleButton))
        {
            BasedOn = toggle as ControlTheme,
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        };
        // A small rounded toggle per plot layer, shown checked while its layer is drawn.
        Resources["PlotLayerToggle"] = new ControlTheme(typeof(ToggleButton))
        {
            BasedOn = toggle as ControlTheme,
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        };
    }
}
