/*
 * A user control that draws a main plot strip and a residual strip under it, exposing its look and
 * behaviour as Avalonia styled properties for XAML binding. Both strips share one X range, while
 * each has its own Y range. Pan and zoom handlers move only the X range, through the X
 * constraints. When auto-ranging is on, each handler then recomputes both Y ranges from the items
 * visible in the new X scope. In the designer, random demo data fills both strips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravario.UI.Plot;
using Dravario.UI.Utils;
using Dravario.Runtime.Colors;
using Point = Dravario.UI.Plot.PlotPoint;

namespace Dravario.UI.Controls;

public partial class ResidualPlot : UserControl
{
	/// <summary>
	/// The X range is shared by the main and residual strips; YRange scales the main strip and
	/// YRangeResiduals scales the residual strip.
	/// </summary>
	public static readonly StyledProperty<PlotViewRange> XRangeProperty = AvaloniaProperty.Register<ResidualPlot, PlotViewRange>(nameof(XRange), new PlotViewRange());
	public static readonly StyledProperty<PlotViewRange> YRangeProperty = AvaloniaProperty.Register<ResidualPlot, PlotViewRange>(nameof(YRange), new PlotViewRange());
	public static readonly StyledProperty<PlotViewRange> YRangeResidualsProperty = AvaloniaProperty.Register<ResidualPlot, PlotViewRange>(nameof(YRangeResiduals), new PlotViewRange());

	public static readonly StyledProperty<object?> SceneProperty = AvaloniaProperty.Register<ResidualPlot, object?>(nameof(Scene));

	public static readonly StyledProperty<Thickness> AreaBorderThicknessProperty = AvaloniaProperty.Register<ResidualPlot, Thickness>(nameof(AreaBorderThickness), new Thickness(2));

	/// <summary>
	/// The top is 0 by default, so the residual area has no border on the edge it shares with the
	/// main area.
	/// </summary>
	public static readonly StyledProperty<Thickness> ResidualBorderThicknessProperty = AvaloniaProperty.Register<ResidualPlot, Thickness>(nameof(ResidualBorderThickness), new Thickness(2, 0, 2, 2));
	public static readonly StyledProperty<Thickness> TicksSizeProperty = AvaloniaProperty.Register<ResidualPlot, Thickness>(nameof(TicksSize), new Thickness(4));
	public static readonly StyledProperty<Thickness> TicksStrengthProperty = AvaloniaProperty.Register<ResidualPlot, Thickness>(nameof(TicksStrength), new Thickness(2));
	public static readonly StyledProperty<Size> GridStrengthProperty = AvaloniaProperty.Register<ResidualPlot, Size>(nameof(GridStrength), new Size(0.3, 0.3));

	public static readonly StyledProperty<bool> ShowYAxisProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(ShowYAxis), true);
	public static readonly StyledProperty<bool> ShowXAxisProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(ShowXAxis), true);
	public static readonly StyledProperty<bool> EnableZoomXProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(EnableZoomX), true);
	public static readonly StyledProperty<bool> EnableZoomYProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(EnableZoomY), true);
	public static readonly StyledProperty<bool> ZoomXSecondaryWheelProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(ZoomXSecondaryWheel), false);
	/// <summary>
	/// Divisor for wheel deltas in OnZoom; a larger value gives a smaller zoom step per wheel
	/// notch.
	/// </summary>
	public static readonly StyledProperty<double> ZoomFactorXProperty = AvaloniaProperty.Register<ResidualPlot, double>(nameof(ZoomFactorX), 10);
	public static readonly StyledProperty<double> ZoomFactorYProperty = AvaloniaProperty.Register<ResidualPlot, double>(nameof(ZoomFactorY), 10);
	public static readonly StyledProperty<bool> EnablePanXProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(EnablePanX), true);
	public static readonly StyledProperty<bool> EnablePanYProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(EnablePanY), true);
	public static readonly StyledProperty<IList<PlotItem>?> PlotItemsProperty = AvaloniaProperty.Register<ResidualPlot, IList<PlotItem>?>(nameof(PlotItems));
	public static readonly StyledProperty<IList<PlotItem>?> ResidualItemsProperty = AvaloniaProperty.Register<ResidualPlot, IList<PlotItem>?>(nameof(ResidualItems));
	/// <summary>
	/// Not applied directly; EnforceAutoRange passes it into each PlotViewRange it builds.
	/// </summary>
	public static readonly StyledProperty<double> ClipLogAxisProperty = AvaloniaProperty.Register<ResidualPlot, double>(nameof(ClipLogAxis), 0.9);


	/// <summary>
	/// Passed to every XRange.Zoom and XRange.Pan call; the Y constraints are not used by the
	/// handlers here.
	/// </summary>
	public static readonly StyledProperty<PanZoomConstraints> PanZoomConstraintsXProperty = AvaloniaProperty.Register<ResidualPlot, PanZoomConstraints>(nameof(PanZoomConstraintsX), new());
	public static readonly StyledProperty<PanZoomConstraints> PanZoomConstraintsYProperty = AvaloniaProperty.Register<ResidualPlot, PanZoomConstraints>(nameof(PanZoomConstraintsY), new());
	public static readonly StyledProperty<bool> EnableAutoRangeYProperty = AvaloniaProperty.Register<ResidualPlot, bool>(nameof(EnableAutoRangeY), false);
	/// <summary>
	/// Fraction of each bound's own magnitude added outward by EnforceAutoRange, so a bound of
	/// exactly 0 gets no padding.
	/// </summary>
	public static readonly StyledProperty<double> AutoRangeYPaddingProperty = AvaloniaProperty.Register<ResidualPlot, double>(nameof(AutoRangeYPadding), 0.1);

	public PlotViewRange XRange { get => GetValue(XRangeProperty); set => SetValue(XRangeProperty, value); }
	public PlotViewRange YRange { get => GetValue(YRangeProperty); set => SetValue(YRangeProperty, value); }
	public PlotViewRange YRangeResiduals { get => GetValue(YRangeResidualsProperty); set => SetValue(YRangeResidualsProperty, value); }
	public object? Scene { get => GetValue(SceneProperty); set => SetValue(SceneProperty, value); }
	public Thickness AreaBorderThickness
	{
		get => GetValue(AreaBorderThicknessProperty);
		// Setting the border through this property also derives the residual border: it keeps
		// left, right and bottom and zeroes the top. For example, Thickness(2) gives (2,0,2,2),
		// which matches the residual default.
		set
		{
			SetValue(AreaBorderThicknessProperty, value);
			var residualThickness = new Thickness(value.Left, 0, value.Right, value.Bottom);
			SetValue(ResidualBorderThicknessProperty, residualThickness);
		}
	}
	public Thickness ResidualBorderThickness { get => GetValue(ResidualBorderThicknessProperty); set => SetValue(ResidualBorderThicknessProperty, value); }
	public Thickness TicksSize { get => GetValue(TicksSizeProperty); set => SetValue(TicksSizeProperty, value); }
	public Thickness TicksStrength { get => GetValue(TicksStrengthProperty); set => SetValue(TicksStrengthProperty, value); }
	public Size GridStrength { get => GetValue(GridStrengthProperty); set => SetValue(GridStrengthProperty, value); }

	public bool ShowYAxis { get => GetValue(ShowYAxisProperty); set => SetValue(ShowYAxisProperty, value); }
	public bool ShowXAxis { get => GetValue(ShowXAxisProperty); set => SetValue(ShowXAxisProperty, value); }

	public bool EnableZoomX { get => GetValue(EnableZoomXProperty); set => SetValue(EnableZoomXProperty, value); }
	public bool EnableZoomY { get => GetValue(EnableZoomYProperty); set => SetValue(EnableZoomYProperty, value); }
	public bool ZoomXSecondaryWheel { get => GetValue(ZoomXSecondaryWheelProperty); set => SetValue(ZoomXSecondaryWheelProperty, value); }
	public double ZoomFactorX { get => GetValue(ZoomFactorXProperty); set => SetValue(ZoomFactorXProperty, value); }
	public double ZoomFactorY { get => GetValue(ZoomFactorYProperty); set => SetValue(ZoomFactorYProperty, value); }

	public bool EnablePanX { get => GetValue(EnablePanXProperty); set => SetValue(EnablePanXProperty, value); }
	public bool EnablePanY { get => GetValue(EnablePanYProperty); set => SetValue(EnablePanYProperty, value); }

	public IList<PlotItem>? PlotItems { get => GetValue(PlotItemsProperty); set => SetValue(PlotItemsProperty, value); }
	public IList<PlotItem>? ResidualItems { get => GetValue(ResidualItemsProperty); set => SetValue(ResidualItemsProperty, value); }
	public double ClipLogAxis { get => GetValue(ClipLogAxisProperty); set => SetValue(ClipLogAxisProperty, value); }

	public PanZoomConstraints PanZoomConstraintsX { get => GetValue(PanZoomConstraintsXProperty); set => SetValue(PanZoomConstraintsXProperty, value); }
	public PanZoomConstraints PanZoomConstraintsY { get => GetValue(PanZoomConstraintsYProperty); set => SetValue(PanZoomConstraintsYProperty, value); }
	public bool EnableAutoRangeY { get => GetValue(EnableAutoRangeYProperty); set => SetValue(EnableAutoRangeYProperty, value); }

	public double AutoRangeYPadding { get => GetValue(AutoRangeYPaddingProperty); set => SetValue(AutoRangeYPaddingProperty, value); }

	public ResidualPlot()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Zooms only the X axis, anchored at the pointer's relative X position. The scale passed is 1
	/// - delta / ZoomFactorX, so a delta of 1 with the default factor of 10 gives 0.9. Auto-ranging
	/// runs whether or not X zoom is enabled.
	/// </summary>
	public void OnZoom(object? sender, ZoomEventArgs e)
	{
		if (EnableZoomX)
		{
			// With the secondary wheel option, the horizontal wheel component drives X zoom
			// instead of the vertical one.
			if (ZoomXSecondaryWheel)
				XRange = XRange.Zoom(e.RelativePoint.X, 1.0 - e.Delta.X / ZoomFactorX, PanZoomConstraintsX);
			else
				XRange = XRange.Zoom(e.RelativePoint.X, 1.0 - e.Delta.Y / ZoomFactorX, PanZoomConstraintsX);

			// Runs after XRange is replaced, so the Y ranges are fitted to the new X scope.
			if (EnableAutoRangeY)
				EnforceAutoRange();
		}
		else if (EnableAutoRangeY)
			EnforceAutoRange();
	}

	/// <summary>
	/// Only X is panned, by the relative delta under the X constraints; Y changes only through
	/// auto-ranging, which runs even when X panning is disabled.
	/// </summary>
	public void OnPan(object? sender, PanEventArgs e)
	{
		if (EnablePanX)
		{
			XRange = XRange.Pan(e.RelativeDelta.X, PanZoomConstraintsX);
		}
		if (EnableAutoRangeY)
			EnforceAutoRange();
	}

	/// <summary>
	/// Fits each strip's Y range to the minimum and maximum Y of its items within the current X
	/// range, then pads both bounds outward. The main strip keeps its current log setting, while
	/// the residual strip is always built linear. Both ranges get ClipLogAxis.
	/// </summary>
	private void EnforceAutoRange()
	{
		(var min, var max) = PlotHelper.GetMinMaxYInXScope(PlotItems, XRange.Min, XRange.Max);
		// For example, min -5, max 20 and padding 0.1 give -5.5 and 22.
		var minPadded = min - AutoRangeYPadding * Math.Abs(min);
		var maxPadded = max + AutoRangeYPadding * Math.Abs(max);
		YRange = new PlotViewRange(minPadded, maxPadded, YRange.Log, ClipLogAxis);
		(min, max) = PlotHelper.GetMinMaxYInXScope(ResidualItems, XRange.Min, XRange.Max);
		minPadded = min - AutoRangeYPadding * Math.Abs(min);
		maxPadded = max + AutoRangeYPadding * Math.Abs(max);
		YRangeResiduals = new PlotViewRange(minPadded, maxPadded, false, ClipLogAxis);
	}

	/// <summary>
	/// Demo data fills both strips in the designer only; in the program it would replace the items
	/// given or bound before initialization completes.
	/// </summary>
	protected override void OnInitialized()
	{
		if (Design.IsDesignMode)
			GenerateDemoPlot();
	}

	/// <summary>
	/// Builds a single stairs-style series of 100 random points, with a random opaque-ish colour of
	/// alpha 170.
	/// </summary>
	private void GenerateDemoPlot()
	{
		List<PlotItem> items = [];
		// The loop runs exactly once, so there is only one demo series.
		for (int k = 0; k < 1; k++)
		{
			var points = new Point[100];
			for (int i = 0; i < points.Length; i++)
			{
				// Each coordinate comes from NextDouble, so every point falls in the unit square
				// [0, 1) on both axes.
				points[i] = new Point(Random.Shared.NextDouble(), Random.Shared.NextDouble());
			}

			var item = new PlotItem
			{
				Color = new ArgbColor(170, Random.Shared.Next(255), Random.Shared.Next(255), Random.Shared.Next(255)),
				Points = points,
				StrokeWidth = 2,
				Style = PlotItemStyle.Stairs
			};
			items.Add(item);
		}
		// The same list instance is assigned to both strips, so the residual strip shows the same
		// series as the main strip.
		PlotItems = items;
		ResidualItems = items;
	}
}
