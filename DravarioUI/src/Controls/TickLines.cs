/*
 * Draws one straight line across the full bounds for each tick, keeping only major ticks, only
 * minor ticks, or all ticks for any other TickLinesType value. Each tick's Screen value scales the
 * control's extent: vertical orientation spaces vertical lines left to right, and horizontal
 * orientation spaces horizontal lines upward from the bottom. Stroke, thickness and orientation
 * reuse the Shape and Axis property definitions, so the same styles and values apply here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Dravario.UI.Ruler;

namespace Dravario.UI.Controls;

public class TickLines : Control
{
    /// <summary>
    /// The empty-array default lets Render run before Ticks is bound.
    /// </summary>
    public static readonly StyledProperty<Tick[]> TicksProperty =
        AvaloniaProperty.Register<TickLines, Tick[]>(nameof(Ticks), Array.Empty<Tick>());

    public static readonly StyledProperty<TickLinesType> TickLinesTypeProperty =
        AvaloniaProperty.Register<TickLines, TickLinesType>(nameof(TickLinesType), TickLinesType.Major);

    public Tick[] Ticks
    {
        get => GetValue(TicksProperty);
        set => SetValue(TicksProperty, value);
    }

    public TickLinesType TickLinesType
    {
        get => GetValue(TickLinesTypeProperty);
        set => SetValue(TickLinesTypeProperty, value);
    }

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        Shape.StrokeProperty.AddOwner<TickLines>();

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        Shape.StrokeThicknessProperty.AddOwner<TickLines>();

    public static readonly StyledProperty<Orientation> OrientationProperty =
        Axis.OrientationProperty.AddOwner<TickLines>();

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Listing these properties makes any change to them invalidate the visual, so Render runs
    /// again.
    /// </summary>
    static TickLines()
    {
        AffectsRender<TickLines>(
            TicksProperty,
            TickLinesTypeProperty,
            StrokeProperty,
            StrokeThicknessProperty);
    }

    public override void Render(DrawingContext context)
    {
        var ticks = Ticks;
        // Filtering builds a new array, so the array held in Ticks is left unchanged.
        if (TickLinesType == TickLinesType.Major)
            ticks = [.. ticks.Where(t => t.IsMajor)];
        if (TickLinesType == TickLinesType.Minor)
            ticks = [.. ticks.Where(t => t.IsMinor)];

        var w = Bounds.Width;
        var h = Bounds.Height;

        // A single pen is built per render and shared by every line.
        var pen = new Pen(
            Stroke,
            StrokeThickness);

        if (Orientation == Orientation.Vertical)
        {
            foreach (var tick in ticks)
            {
                // Screen scales the width: Screen 0.25 with width 200 gives a line at x = 50
                // spanning the full height.
                var start = new Point(tick.Screen * w, 0);
                var end = new Point(start.X, h);
                context.DrawLine(pen, start, end);
            }
        }
        else
        {
            foreach (var tick in ticks)
            {
                // Screen is flipped because Y grows downward, so Screen 0 lands on the bottom
                // edge: Screen 0.25 with height 100 gives y = 75.
                var start = new Point(0, (1 - tick.Screen) * h);
                var end = new Point(w, start.Y);
                context.DrawLine(pen, start, end);
            }
        }
    }
}
