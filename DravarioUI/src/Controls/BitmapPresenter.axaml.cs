/*
 * Shows a bitmap that can be panned and zoomed, and reads values from parallel 2D data arrays
 * under the pointer. The view is held as two ranges, xAxis and yAxis, in units where the bitmap's
 * width is 1: the bitmap spans 0..1 horizontally and 0..1/aspect ratio vertically. Load, resize
 * and image-source events, plus the public OnPan, OnZoom and OnEyeDrop handlers, change these
 * ranges or the pointer pixel. remeasureBitmap then turns the ranges into the inlay margin, inlay
 * size and bar margins exposed as styled properties. The eyedropper border and readout panel are
 * rebuilt from the same ranges.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using Dravario.UI.Imaging;
using Dravario.UI.Utils;
using Avalonia.Media;

namespace Dravario.UI.Controls;

public partial class BitmapPresenter : UserControl
{
    /// <summary>
    /// Visible range in bitmap-width units, so one unit is the same screen length on both axes;
    /// initialAxesMeasure replaces these values once the control has bounds.
    /// </summary>
    private (double, double) xAxis = (-0.11, 1.11);
    private (double, double) yAxis = (-0.5, 1.5);
    /// <summary>
    /// Divisor for the wheel delta in OnZoom: a delta of 1 keeps 0.9 of the span, a delta of -1
    /// keeps 1.1.
    /// </summary>
    private double zoomFactor = 10;
    /// <summary>
    /// Bitmap pixel under the pointer, with Width holding the column and Height the row; reset to
    /// (0,0) when the pointer leaves or the eyedropper is disabled.
    /// </summary>
    private Size currentEyeDropPixel = new Size(0, 0);

    public BitmapPresenter()
    {
        if (DataBitmap == null)
        {
            // The handlers return early without a bitmap, so a 2x2 placeholder gives them an
            // aspect ratio until a real bitmap is assigned.
            DataBitmap = (new int[2, 2] { { 1, 2 }, { 3, 4 } }).ToWriteableBitmap();
        }
        
        InitializeComponent();
        Loaded += initialAxesMeasure;
        SizeChanged += measureResize;
        // Watching the image source lets the first bitmap get a fresh fit, while a replacement
        // keeps the current zoom and pan.
        MainImage.PropertyChanged += imageListener;
    }

    private void imageListener(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property.Name != nameof(Image.Source))
        {
            return;
        }

        // A first source gets the full fit; any later replacement only re-lays out from the
        // existing axes.
        if (e.OldValue == null && e.NewValue != null)
        {
            initialAxesMeasure(null, EventArgs.Empty);
        }
        else if (e.OldValue != null)
        {
            remeasureBitmapChanged(null, EventArgs.Empty);
        }
    }

    private void remeasureBitmapChanged(object? sender, EventArgs e)
    {
        remeasureBitmap();
    }

    /// <summary>
    /// Fits the bitmap so it fills 0.818181 of the limiting dimension, centred. Example: a 1000x400
    /// control with a square bitmap takes the first branch: 0.818181*400 = 327.3 px, ratio 3.056,
    /// xAxis (-1.028, 2.028); then 327.3 px per unit gives a total height of 1.222, so yAxis is
    /// (-0.111, 1.111).
    /// </summary>
    private void initialAxesMeasure(object? sender, EventArgs e)
    {
        if (DataBitmap == null) return;

        double aspectRatio = DataBitmap.Size.AspectRatio;
        // When the control is wider than the bitmap, height is the limit, so the bitmap's screen
        // width is taken from 0.818181 of the control height.
        if (Bounds.Width / Bounds.Height > aspectRatio)
        {
            double almostUnitHeight = 0.818181 * Bounds.Height * DataBitmap.Size.AspectRatio;
            double almostUnitRatio = Bounds.Width / almostUnitHeight;

            xAxis.Item1 = -0.5 * (almostUnitRatio - 1);
            xAxis.Item2 = 0.5 * (almostUnitRatio - 1) + 1;
        }
        else
        {
            // In this branch the ratio is 1/0.818181, about 1.2222, whatever the size, so xAxis is
            // always about (-0.111, 1.111).
            double almostUnitWidth = 0.818181 * Bounds.Width;
            double almostUnitRatio = Bounds.Width / almostUnitWidth;

            xAxis.Item1 = -0.5 * (almostUnitRatio - 1);
            xAxis.Item2 = 0.5 * (almostUnitRatio - 1) + 1;
        }

        // The y range uses the same pixels per unit as x and centres the bitmap height in it.
        double xRatio = Bounds.Width / (xAxis.Item2 - xAxis.Item1);
        double totalHeight = Bounds.Height / xRatio;
        double unitHeight = 1 / DataBitmap.Size.AspectRatio;
        double offsetTotalHeight = (totalHeight - unitHeight) / 2;

        yAxis.Item1 = -1 * offsetTotalHeight;
        yAxis.Item2 = unitHeight + offsetTotalHeight;

        remeasureBitmap();
    }

    /// <summary>
    /// Keeps the zoom level across a resize by holding units per screen pixel fixed, taken from the
    /// previous width, and extending the ranges from their minimum edges. With MoveOnResize, a
    /// negative minimum is halved toward the bitmap edge first. The result is then clamped so part
    /// of the bitmap stays in view.
    /// </summary>
    private void measureResize(object? sender, SizeChangedEventArgs e)
    {
        if (DataBitmap == null)
        {
            return;
        }

        double oldTotalWidth = e.PreviousSize.Width;
        double totalWidthRatio = (xAxis.Item2 - xAxis.Item1) / oldTotalWidth;
        double newXSize = e.NewSize.Width * totalWidthRatio;

        if (MoveOnResize && xAxis.Item1 < 0.0)
        {
            xAxis.Item1 *= 0.5;
        }

        xAxis.Item2 = xAxis.Item1 + newXSize;
        
        if (MoveOnResize && yAxis.Item1 < 0.0)
        {
            yAxis.Item1 *= 0.5;
        }

        // The height also uses the width-based units per pixel, so screen pixels stay square in
        // axis units.
        yAxis.Item2 = (yAxis.Item1 + totalWidthRatio * e.NewSize.Height);

        xAxis = limitPan(xAxis.Item1, xAxis.Item2, xAxis.Item2 - xAxis.Item1);
        // For y, the upper limit is the bitmap height in width units (1/aspect ratio) minus 0.05.
        yAxis = limitPan(yAxis.Item1, yAxis.Item2, yAxis.Item2 - yAxis.Item1, 0.05, (1 / DataBitmap.Size.AspectRatio) - 0.05);

        remeasureBitmap();
    }

    /// <summary>
    /// determineSize must run before drawBoundingLines, because the bottom and right bars read
    /// InlaySizeY and InlaySizeX.
    /// </summary>
    private void remeasureBitmap()
    {
        determineOffset();
        determineSize();
        drawBoundingLines();
    }

    /// <summary>
    /// Places each bar 3 px before a bitmap edge, using the inlay offset plus the inlay size for
    /// the far edges.
    /// </summary>
    private void drawBoundingLines()
    {
        double xRatio = this.Bounds.Width / (xAxis.Item2 - xAxis.Item1);
        double yRatio = this.Bounds.Height / (yAxis.Item2 - yAxis.Item1);

        TopBar.Margin = new Thickness(0, -1 * yRatio * yAxis.Item1 - 3, 0, 0);
        LeftBar.Margin = new Thickness(-1 * xRatio * xAxis.Item1 - 3, 0, 0, 0);
        BottomBar.Margin = new Thickness(0, -1 * yRatio * yAxis.Item1 + InlaySizeY - 3, 0, 0);
        RightBar.Margin = new Thickness(-1 * xRatio * xAxis.Item1 + InlaySizeX - 3, 0, 0, 0);
    }

    /// <summary>
    /// Screen position of the bitmap's origin. Example: xAxis (-0.111, 1.111) on 1000 px gives
    /// 818.2 px per unit and a left margin of about 90.9 px.
    /// </summary>
    private void determineOffset()
    {
        double xRatio = Bounds.Width / (xAxis.Item2 - xAxis.Item1);
        double yRatio = Bounds.Height / (yAxis.Item2 - yAxis.Item1);
        InlayMargin = new Thickness(
            -1 * xRatio * xAxis.Item1,
            -1 * yRatio * yAxis.Item1,
            0, 0);
    }

    private void determineSize()
    {
        double xRatio = Bounds.Width / (xAxis.Item2 - xAxis.Item1);
        double yRatio = Bounds.Height / (yAxis.Item2 - yAxis.Item1);
        // Pixels per unit equals the bitmap's on-screen width, because the bitmap is one unit
        // wide.
        InlaySizeX = xRatio;

        if (DataBitmap == null)
        {
            InlaySizeY = 0;
        }
        else
        {
            // The bitmap is 1/aspect ratio units tall, so its screen height is yRatio divided by
            // the aspect ratio.
            InlaySizeY = yRatio / DataBitmap.Size.AspectRatio;
        }
    }

    public bool ShowBoundaries
    {
        get => GetValue(ShowBoundariesProperty);
        set => SetValue(ShowBoundariesProperty, value);
    }
    public bool MoveOnResize
    {
        get => GetValue(MoveOnResizeProperty);
        set => SetValue(MoveOnResizeProperty, value);
    }
    public Thickness InlayMargin
    {
        get => GetValue(InlayMarginProperty);
        set => SetValue(InlayMarginProperty, value);
    }
    public double InlaySizeX
    {
        get => GetValue(InlaySizeXProperty);
        set => SetValue(InlaySizeXProperty, value);
    }
    public double InlaySizeY
    {
        get => GetValue(InlaySizeYProperty);
        set => SetValue(InlaySizeYProperty, value);
    }
    /// <summary>
    /// The rendered image; its size and aspect ratio define the coordinate system used by every
    /// handler.
    /// </summary>
    public WriteableBitmap DataBitmap
    {
        get => GetValue(DataBitmapProperty);
        set => SetValue(DataBitmapProperty, value);
    }
    public List<System.Array> Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }
    /// <summary>
    /// Used by OnEyeDrop only when its count equals Data's count; otherwise every entry is labelled
    /// "Value".
    /// </summary>
    public List<string> DataLabel
    {
        get => GetValue(DataLabelProperty);
        set => SetValue(DataLabelProperty, value);
    }
    /// <summary>
    /// Same count rule as DataLabel; on a mismatch the unit is left empty.
    /// </summary>
    public List<string> DataUnit
    {
        get => GetValue(DataUnitProperty);
        set => SetValue(DataUnitProperty, value);
    }
    public bool DisplayEyeDropper
    {
        get => GetValue(DisplayEyeDropperProperty);
        set => SetValue(DisplayEyeDropperProperty, value);
    }
    public bool DisplayEyeDropperBorder
    {
        get => GetValue(DisplayEyeDropperBorderProperty);
        set => SetValue(DisplayEyeDropperBorderProperty, value);
    }
    /// <summary>
    /// Side length of the square neighbourhood that is averaged and outlined; odd values centre it
    /// on the pointer pixel.
    /// </summary>
    public int EyeDropperEnv
    {
        get => GetValue(EyeDropperEnvProperty);
        set => SetValue(EyeDropperEnvProperty, value);
    }
    public Thickness EyeDropperMargin
    {
        get => GetValue(EyeDropperMarginProperty);
        set => SetValue(EyeDropperMarginProperty, value);
    }
    public Thickness EyeDropperBorderMargin
    {
        get => GetValue(EyeDropperBorderMarginProperty);
        set => SetValue(EyeDropperBorderMarginProperty, value);
    }
    public double EyeDropperBorderSize
    {
        get => GetValue(EyeDropperBorderSizeProperty);
        set => SetValue(EyeDropperBorderSizeProperty, value);
    }
    public bool EnableEyeDropper
    {
        get => GetValue(EnableEyeDropperProperty);
        set => SetValue(EnableEyeDropperProperty, value);
    }

    /// <summary>
    /// Keeps at least 0.05 units of the bitmap in view. If the whole range lies below limitBottom,
    /// or above limitTop, it is snapped to that limit and keeps the width oldDelta. Example: (-1.2,
    /// 0.0) with width 1.2 becomes (-1.15, 0.05).
    /// </summary>
    private (double, double) limitPan(double min, double max, double oldDelta, double limitBottom = 0.05, double limitTop = 0.95)
    {
        if (max < limitBottom) return (limitBottom - oldDelta, limitBottom);
        if (min > limitTop) return (limitTop, limitTop + oldDelta);

        return (min, max);
    }
    /// <summary>
    /// Same test as limitPan, but OnZoom uses it to reject the step rather than shift it.
    /// </summary>
    private bool isLimitPan(double min, double max, double limitBottom = 0.05, double limitTop = 0.95)
    {
        if (max < limitBottom) return true;
        if (min > limitTop) return true;

        return false;
    }

    /// <summary>
    /// Turns the drag delta into a fraction of the view. Each new bound is the mapper built from
    /// view fractions 0..1 and the current range, applied to the shifted fraction, so the span
    /// stays the same.
    /// </summary>
    public void OnPan(object? sender, PanEventArgs e)
    {
        if (DataBitmap == null)
        {
            return;
        }

        double deltax = e.Delta.X / Bounds.Width;
        double deltay = e.Delta.Y / Bounds.Height;

        var xMapper = new LinearCoordinateMapper(0.0, 1.0, xAxis.Item1, xAxis.Item2);
        var yMapper = new LinearCoordinateMapper(0.0, 1.0, yAxis.Item1, yAxis.Item2);

        xAxis = limitPan(xMapper.Map(deltax), xMapper.Map(1 + deltax), xAxis.Item2 - xAxis.Item1);
        // y uses the opposite sign of the delta from x.
        yAxis = limitPan(yMapper.Map(-1 * deltay), yMapper.Map(1 - deltay), yAxis.Item2 - yAxis.Item1, 0.05, (1 / DataBitmap.Size.AspectRatio) - 0.05);

        remeasureBitmap();
    }

    /// <summary>
    /// Zooms around the pointer. A step is dropped if it would take the view off the bitmap, go
    /// past 500 screen pixels per bitmap pixel, or show more than 4 bitmap widths.
    /// </summary>
    public void OnZoom(object? sender, ZoomEventArgs e)
    {
        if (DataBitmap == null)
        {
            return;
        }

        double originPointX = e.OriginPoint.X / Bounds.Width;
        double originPointY = e.OriginPoint.Y / Bounds.Height;

        // Fraction of the current span kept; the floor stops a zero or negative span.
        double zoomDelta = Math.Max(0.00001, Math.Abs(1 - e.Delta.Y / zoomFactor));

        double originPointXControl = Math.Max(0, Math.Min(originPointX, 1));
        double originPointYControl = Math.Max(0, Math.Min(originPointY, 1));

        // Setting min to (1-z)*o keeps the origin fraction o fixed: min + z*o = o. Example: o =
        // 0.5, z = 0.9 gives (0.05, 0.95).
        double minX = (1 - zoomDelta) * originPointXControl;
        double maxX = minX + zoomDelta;
        
        double minY = (1 - zoomDelta) * originPointYControl;
        double maxY = minY + zoomDelta;

        var xMapper = new LinearCoordinateMapper(0.0, 1.0, xAxis.Item1, xAxis.Item2);
        var yMapper = new LinearCoordinateMapper(0.0, 1.0, yAxis.Item1, yAxis.Item2);

        double xMin = xMapper.Map(minX);
        double xMax = xMapper.Map(maxX);
        double yMin = yMapper.Map(minY);
        double yMax = yMapper.Map(maxY);

        if (isLimitPan(xMin, xMax))
        {
            return;
        }
        if (isLimitPan(yMin, yMax, 0.05, (1 / DataBitmap.Size.AspectRatio) - 0.05))
        {
            return;
        }

        double bitmapPixelsInView = DataBitmap.Size.Width * (xMax - xMin);

        // Example: 1000 px showing 2 bitmap pixels is exactly 500 and still allowed; zooming out
        // is never blocked by this check.
        if (Math.Ceiling(Bounds.Width / bitmapPixelsInView) > 500 && zoomDelta < 1)
        {
            return;
        }
        if (xMax - xMin > 4)
        {
            return;
        }

        xAxis.Item1 = xMin;
        xAxis.Item2 = xMax;
        yAxis.Item1 = yMin;
        yAxis.Item2 = yMax;

        remeasureBitmap();
        // The border depends on the zoom, so it is resized here as well.
        redrawEyeDropperBorder();
    }
    /// <summary>
    /// Places the outline around the EyeDropperEnv square at currentEyeDropPixel. ratioX is screen
    /// pixels per bitmap pixel, and it serves both axes because pixels are square.
    /// </summary>
    private void redrawEyeDropperBorder()
    {
        if (DataBitmap == null)
        {
            return;
        }
        
        double totalAxisWidth = xAxis.Item2 - xAxis.Item1;
        double totalWidth = totalAxisWidth * DataBitmap.Size.Width;

        double ratioX = Bounds.Width / totalWidth;

        // offset shifts from the centre pixel to the top-left of the neighbourhood; for an env of 3
        // it is 1.
        int offset = (EyeDropperEnv - 1) / 2;

        var xOrigin = xAxis.Item1 * DataBitmap.Size.Width;
        double x = (currentEyeDropPixel.Width - offset - xOrigin) * ratioX;

        // The y range is in width units, so multiplying by the bitmap width gives bitmap rows.
        var yOrigin = yAxis.Item1 * DataBitmap.Size.Width;
        double y = (currentEyeDropPixel.Height - offset - yOrigin) * ratioX;

        ratioX *= EyeDropperEnv;

        // The outline is 6 px larger than the neighbourhood, and the -3 shift below centres it.
        // Example: ratio 10 with env 3 gives 36.
        EyeDropperBorderSize = ratioX + 6;
        
        // Below 20 px the outline is hidden even while the readout is shown.
        if (EyeDropperBorderSize < 20)
        {
            DisplayEyeDropperBorder = false;
        } else
        {
            DisplayEyeDropperBorder = DisplayEyeDropper;
        }

        y -= 3;
        x -= 3;

        var mar = new Thickness(x, y, 0, 0);
        // The margin is written only when it changes, so a repeat call with the same pixel does
        // not set the property again.
        if (mar != EyeDropperBorderMargin)
            EyeDropperBorderMargin = mar;
    }
    /// <summary>
    /// Tracks pointer movement: it toggles the readout and cursor on entering or leaving, maps the
    /// pointer to a bitmap pixel, and rebuilds the readout panel with one label per Data entry.
    /// </summary>
    public void OnEyeDrop(object? sender, BitmapEyedropperEventArgs e)
    {
        if (DataBitmap == null)
        {
            return;
        }

        if (!EnableEyeDropper)
        {
            DisplayEyeDropper = false;
            currentEyeDropPixel = new Size(0, 0);
            return;
        }

        if (DisplayEyeDropper != e.Inside)
        {
            DisplayEyeDropper = e.Inside;
            if (e.Inside)
            {
                this.Cursor = new Cursor(StandardCursorType.Hand);
            }
            else
            {
                this.Cursor = new Cursor(StandardCursorType.Arrow);
                currentEyeDropPixel = new Size(0, 0);
            }
        }

        
        // The readout panel sits 30 px right of and 15 px below the pointer.
        EyeDropperMargin = new Thickness(e.OriginPoint.X + 30, e.OriginPoint.Y + 15, 0, 0);

        // Pointer fraction, then axis units, then bitmap pixel. Example: fraction 0.5 on xAxis (0,
        // 1) with a 200 px wide bitmap gives column 100.
        int pixelX = (int)Math.Floor((e.RelativePoint.X * (xAxis.Item2 - xAxis.Item1) + xAxis.Item1) * DataBitmap.Size.Width);
        int pixelY = (int)Math.Floor((e.RelativePoint.Y * (yAxis.Item2 - yAxis.Item1) + yAxis.Item1) * DataBitmap.Size.Width);
        currentEyeDropPixel = new Size(pixelX, pixelY);

        redrawEyeDropperBorder();

        EyeDropperPanel.Children.Clear();
        var hasLabel = DataLabel.Count == Data.Count;
        var hasUnit = DataUnit.Count == Data.Count;

        var lab = new Label();
        lab.Content = "Pos. X: " + pixelX + " Pos. Y: " + pixelY;
        EyeDropperPanel.Children.Add(lab);

        int env = Math.Max(1, EyeDropperEnv);
        int offset = (env - 1) / 2;

        for (int i = 0; i < Data.Count; i++)
        {
            var dataEntry = Data[i];

            int dataHeight = dataEntry.GetLength(0);
            int dataWidth = dataEntry.GetLength(1);

            // Clamping means a pointer outside the array reads the nearest edge value.
            int centerX = Math.Max(0, Math.Min(pixelX, dataWidth - 1));
            int centerY = Math.Max(0, Math.Min(pixelY, dataHeight - 1));

            var label = hasLabel ? DataLabel[i] : "Value";
            var unit = hasUnit ? DataUnit[i] : "";

            object? val;
            if (env <= 1)
            {
                // A single sample shows the raw element as its own string form, without
                // formatting.
                val = dataEntry.GetValue(centerY, centerX);
            }
            else
            {
                double sum = 0;
                int count = 0;

                for (int dy = -offset; dy <= offset; dy++)
                {
                    for (int dx = -offset; dx <= offset; dx++)
                    {
                        int sampleY = centerY + dy;
                        int sampleX = centerX + dx;

                        // Cells outside the array are left out, so edge averages use fewer
                        // samples.
                        if (sampleY >= 0 && sampleY < dataHeight &&
                            sampleX >= 0 && sampleX < dataWidth)
                        {
                            var pix = dataEntry.GetValue(sampleY, sampleX);
                            sum += Convert.ToDouble(pix);
                            count++;
                        }
                    }
                }

                // Averages show at most two decimals.
                val = (count > 0 ? (sum / count) : 0.0).ToString("0.##");
            }

            lab = new Label();
            lab.Content = label + ": " + val + " " + unit;
            EyeDropperPanel.Children.Add(lab);
        }
    }

    public static readonly StyledProperty<bool> ShowBoundariesProperty =
        AvaloniaProperty.Register<BitmapPresenter, bool>(nameof(ShowBoundaries), false);
    public static readonly StyledProperty<bool> MoveOnResizeProperty =
        AvaloniaProperty.Register<BitmapPresenter, bool>(nameof(MoveOnResize), false);
    public static readonly StyledProperty<Thickness> InlayMarginProperty =
        AvaloniaProperty.Register<BitmapPresenter, Thickness>(nameof(InlayMargin), default(Thickness));
    public static readonly StyledProperty<double> InlaySizeXProperty =
        AvaloniaProperty.Register<BitmapPresenter, double>(nameof(InlaySizeX), 300);
    public static readonly StyledProperty<double> InlaySizeYProperty =
        AvaloniaProperty.Register<BitmapPresenter, double>(nameof(InlaySizeY), 300);
    public static readonly StyledProperty<WriteableBitmap> DataBitmapProperty =
        AvaloniaProperty.Register<BitmapPresenter, WriteableBitmap>(nameof(DataBitmap), null!);
    public static readonly StyledProperty<List<System.Array>> DataProperty =
        AvaloniaProperty.Register<BitmapPresenter, List<System.Array>>(nameof(Data), new List<System.Array>());
    public static readonly StyledProperty<List<string>> DataLabelProperty =
        AvaloniaProperty.Register<BitmapPresenter, List<string>>(nameof(DataLabel), new List<string>());
    public static readonly StyledProperty<List<string>> DataUnitProperty =
        AvaloniaProperty.Register<BitmapPresenter, List<string>>(nameof(DataUnit), new List<string>());
    public static readonly StyledProperty<bool> DisplayEyeDropperProperty =
        AvaloniaProperty.Register<BitmapPresenter, bool>(nameof(DisplayEyeDropper), false);
    public static readonly StyledProperty<bool> DisplayEyeDropperBorderProperty =
        AvaloniaProperty.Register<BitmapPresenter, bool>(nameof(DisplayEyeDropperBorder), false);
    /// <summary>
    /// The default of 1 gives a single-pixel readout and a one-pixel outline.
    /// </summary>
    public static readonly StyledProperty<int> EyeDropperEnvProperty =
        AvaloniaProperty.Register<BitmapPresenter, int>(nameof(EyeDropperEnv), 1);
    public static readonly StyledProperty<Thickness> EyeDropperMarginProperty =
        AvaloniaProperty.Register<BitmapPresenter, Thickness>(nameof(EyeDropperMargin), new Thickness(0));
    public static readonly StyledProperty<Thickness> EyeDropperBorderMarginProperty =
        AvaloniaProperty.Register<BitmapPresenter, Thickness>(nameof(EyeDropperBorderMargin), new Thickness(0));
    public static readonly StyledProperty<double> EyeDropperBorderSizeProperty =
        AvaloniaProperty.Register<BitmapPresenter, double>(nameof(EyeDropperBorderSize), 50);
    public static readonly StyledProperty<bool> EnableEyeDropperProperty =
        AvaloniaProperty.Register<BitmapPresenter, bool>(nameof(EnableEyeDropper), false);
}
