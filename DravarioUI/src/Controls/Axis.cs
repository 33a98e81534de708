/*
 * Draws the tick labels of one plot axis as an Avalonia control. MakeTicks builds ticks from
 * AxisRange, the orientation and the control's length, using a log10 generator on a log range and
 * a linear one otherwise. ArrangeOverride stores them in Ticks and raises change notification, and
 * Render draws from that stored array, so labels appear only after an arrange pass.
 * MeasureOverride builds its own ticks only to fit a vertical axis to its widest major label. A
 * set LabelFormatter replaces each tick's own label text.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Dravario.UI.Plot;
using Dravario.UI.Ruler;

namespace Dravario.UI.Controls;

/// <summary>
/// The labels of one plot axis: ticks made for AxisRange and the control's length (log10 ticks on
/// a log range), published through Ticks for the grid lines drawn beside it.
/// </summary>
public class Axis : Control
{
    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<Axis, Orientation>(nameof(Orientation), Orientation.Horizontal);

    public static readonly StyledProperty<PlotViewRange> AxisRangeProperty =
        AvaloniaProperty.Register<Axis, PlotViewRange>(nameof(AxisRange), new PlotViewRange());

    public static readonly StyledProperty<Func<double, string>?> LabelFormatterProperty =
        AvaloniaProperty.Register<Axis, Func<double, string>?>(nameof(LabelFormatter));

    public static readonly DirectProperty<Axis, Tick[]> TicksProperty =
        AvaloniaProperty.RegisterDirect<Axis, Tick[]>(nameof(Ticks), o => o.Ticks);

    /// <summary>
    /// Ticks from the last arrange; it starts empty, so Render draws nothing before layout.
    /// </summary>
    private Tick[] _ticks = Array.Empty<Tick>();

    static Axis()
    {
        // A change to any of these re-measures the control; the arrange pass that follows
        // recomputes Ticks.
        AffectsMeasure<Axis>(OrientationProperty, AxisRangeProperty, LabelFormatterProperty);
        AffectsRender<Axis>(OrientationProperty, AxisRangeProperty, LabelFormatterProperty);
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public PlotViewRange AxisRange
    {
        get => GetValue(AxisRangeProperty);
        set => SetValue(AxisRangeProperty, value);
    }

    public Func<double, string>? LabelFormatter
    {
        get => GetValue(LabelFormatterProperty);
        set => SetValue(LabelFormatterProperty, value);
    }

    public Tick[] Ticks
    {
        get => _ticks;
        private set => SetAndRaise(TicksProperty, ref _ticks, value);
    }

    private double FontSize => GetValue(TextElement.FontSizeProperty);

    /// <summary>
    /// Horizontal labels are budgeted by characters (about half the length filled), vertical ones
    /// by count (one per two and a half lines).
    /// </summary>
    private Tick[] MakeTicks(double length)
    {
        // The negated comparison also rejects NaN, so a zero, negative, NaN or infinite length
        // gives no ticks.
        if (!(length > 0) || double.IsInfinity(length)) return Array.Empty<Tick>();
        var range = AxisRange;
        IGenerator generator = range.Log
            ? new Log10Numeric()
            : Orientation == Orientation.Horizontal ? new LinearNumericH() : new LinearNumericV();
        // With FontSize 12 and length 600, a horizontal axis gets 600 / 14.4 ≈ 41.7 and a vertical
        // one gets 600 / 39.9 ≈ 15.
        double screen = Orientation == Orientation.Horizontal
            ? length / (FontSize * 1.2)
            : length / (FontSize * 1.33 * 2.5);
        generator.Limits = new Limits { Min = range.Min, Max = range.Max, Screen = screen };
        return generator.Ticks;
    }

    private string Text(Tick tick) => LabelFormatter is { } format ? format(tick.Domain) : tick.Label;

    private FormattedText Format(string text) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(GetValue(TextElement.FontFamilyProperty)), FontSize,
        GetValue(TextElement.ForegroundProperty) ?? Brushes.Black);

    protected override Size MeasureOverride(Size availableSize)
    {
        // A horizontal axis leaves its width to the layout and asks for one line of text plus 4
        // padding.
        if (Orientation == Orientation.Horizontal)
            return new Size(0, Format("0").Height + 4);
        // If the height is unbounded, it falls back to the height from the previous layout.
        double length = double.IsInfinity(availableSize.Height) ? Bounds.Height : availableSize.Height;
        var ticks = MakeTicks(length);
        double width = 0;
        foreach (var tick in ticks)
            if (tick.IsMajor) width = Math.Max(width, Format(Text(tick)).Width);
        // With no ticks, room is kept for the range ends printed with four significant digits.
        if (ticks.Length == 0)
            width = Math.Max(Format(AxisRange.Min.ToString("G4")).Width, Format(AxisRange.Max.ToString("G4")).Width);
        // The extra 6 covers the 3-unit gap Render leaves at the right edge.
        return new Size(width + 6, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Ticks = MakeTicks(Orientation == Orientation.Horizontal ? finalSize.Width : finalSize.Height);
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        double w = Bounds.Width, h = Bounds.Height;
        foreach (var tick in Ticks)
        {
            // Minor and invalid ticks get no label; only major, valid ones are drawn.
            if (!tick.IsMajor || !tick.IsValid) continue;
            var text = Format(Text(tick));
            // Same placement as the tick lines: X from the left, Y from the bottom.
            if (Orientation == Orientation.Horizontal)
                context.DrawText(text, new Point(tick.Screen * w - text.Width / 2, 2));
            else
                context.DrawText(text, new Point(w - 3 - text.Width, (1 - tick.Screen) * h - text.Height / 2));
        }
    }
}
