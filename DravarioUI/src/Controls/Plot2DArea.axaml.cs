/*
 * A user control for a two-dimensional plot area whose settings are all Avalonia styled
 * properties: the value ranges of both axes, a scene object, border, tick and grid sizes, the Y
 * axis width, label formatters, flags to show or hide each axis and the legend, and a list of plot
 * items. Each CLR property only wraps GetValue and SetValue on its registered field, so each
 * setting can be set locally, bound or styled. The constructor loads the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Dravario.UI.Plot;
using System;
using System.Collections.Generic;

namespace Dravario.UI.Controls {

  public partial class Plot2DArea : UserControl {

    public Plot2DArea()
      {
      // Loads the paired .axaml markup and builds the child visuals declared there.
      this.InitializeComponent();
      }

    public PlotViewRange XRange {
      get => GetValue(XRangeProperty);
      // SetValue stores a local value, which takes priority over any value a style sets.
      set => SetValue(XRangeProperty, value);
      }

    public PlotViewRange YRange {
      get => GetValue(YRangeProperty);
      set => SetValue(YRangeProperty, value);
      }

    public object? Scene {
      get => GetValue(SceneProperty);
      set => SetValue(SceneProperty, value);
      }

    public Thickness AreaBorderThickness {
      get => GetValue(AreaBorderThicknessProperty);
      set => SetValue(AreaBorderThicknessProperty, value);
      }

    public Thickness TicksSize {
      get => GetValue(TicksSizeProperty);
      set => SetValue(TicksSizeProperty, value);
      }

    public Thickness TicksStrength {
      get => GetValue(TicksStrengthProperty);
      set => SetValue(TicksStrengthProperty, value);
      }

    public Size GridStrength {
      get => GetValue(GridStrengthProperty);
      set => SetValue(GridStrengthProperty, value);
      }

    public double YAxisWidth {
      get => GetValue(YAxisWidthProperty);
      set => SetValue(YAxisWidthProperty, value);
      }

    public Func<double, string> XLabelFormatter {
      get => GetValue(XLabelFormatterProperty);
      set => SetValue(XLabelFormatterProperty, value);
      }

    public Func<double, string> YLabelFormatter {
      get => GetValue(YLabelFormatterProperty);
      set => SetValue(YLabelFormatterProperty, value);
      }

    public bool ShowYAxis {
      get => GetValue(ShowYAxisProperty);
      set => SetValue(ShowYAxisProperty, value);
      }

    public bool ShowXAxis {
      get => GetValue(ShowXAxisProperty);
      set => SetValue(ShowXAxisProperty, value);
      }

    public bool ShowLegend {
      get => GetValue(ShowLegendProperty);
      set => SetValue(ShowLegendProperty, value);
      }
      
    public IList<PlotItem>? PlotItems {
      get => GetValue(PlotItemsProperty);
      set => SetValue(PlotItemsProperty, value);
      }

    /// <summary>
    /// The default range is created once, when the static field is initialised, not once per
    /// control. If PlotViewRange is a reference type, every control still on the default reads that
    /// same instance.
    /// </summary>
    public static readonly StyledProperty<PlotViewRange> XRangeProperty = AvaloniaProperty.Register<Plot2DArea, PlotViewRange>(nameof(XRange), new PlotViewRange());
    public static readonly StyledProperty<PlotViewRange> YRangeProperty = AvaloniaProperty.Register<Plot2DArea, PlotViewRange>(nameof(YRange), new PlotViewRange());
    /// <summary>
    /// Registered without a default, so the value is null until it is set.
    /// </summary>
    public static readonly StyledProperty<object?> SceneProperty = AvaloniaProperty.Register<Plot2DArea, object?>(nameof(Scene));
    /// <summary>
    /// Thickness(2) gives a uniform 2 on the left, top, right and bottom sides.
    /// </summary>
    public static readonly StyledProperty<Thickness> AreaBorderThicknessProperty = AvaloniaProperty.Register<Plot2DArea, Thickness>(nameof(AreaBorderThickness), new Thickness(2));
    public static readonly StyledProperty<Thickness> TicksSizeProperty = AvaloniaProperty.Register<Plot2DArea, Thickness>(nameof(TicksSize), new Thickness(4));
    /// <summary>
    /// Because this is a Thickness, each side can take its own tick strength, as in new
    /// Thickness(1, 2, 1, 2).
    /// </summary>
    public static readonly StyledProperty<Thickness> TicksStrengthProperty = AvaloniaProperty.Register<Plot2DArea, Thickness>(nameof(TicksStrength), new Thickness(2));
    /// <summary>
    /// Both the width and the height default to 0.3.
    /// </summary>
    public static readonly StyledProperty<Size> GridStrengthProperty = AvaloniaProperty.Register<Plot2DArea, Size>(nameof(GridStrength), new Size(0.3, 0.3));
    /// <summary>
    /// The default is NaN, and NaN compares unequal even to itself, so code must test it with
    /// double.IsNaN.
    /// </summary>
    public static readonly StyledProperty<double> YAxisWidthProperty = AvaloniaProperty.Register<Plot2DArea, double>(nameof(YAxisWidth), double.NaN);
    /// <summary>
    /// Registered without a default, so the formatter is null until it is assigned.
    /// </summary>
    public static readonly StyledProperty<Func<double, string>?> XLabelFormatterProperty = AvaloniaProperty.Register<Plot2DArea, Func<double, string>?>(nameof(XLabelFormatter));
    public static readonly StyledProperty<Func<double, string>?> YLabelFormatterProperty = AvaloniaProperty.Register<Plot2DArea, Func<double, string>?>(nameof(YLabelFormatter));
    public static readonly StyledProperty<bool> ShowYAxisProperty = AvaloniaProperty.Register<Plot2DArea, bool>(nameof(ShowYAxis), true);
    public static readonly StyledProperty<bool> ShowXAxisProperty = AvaloniaProperty.Register<Plot2DArea, bool>(nameof(ShowXAxis), true);
    public static readonly StyledProperty<bool> ShowLegendProperty = AvaloniaProperty.Register<Plot2DArea, bool>(nameof(ShowLegend), true);
    /// <summary>
    /// A change notice fires only when a different list is assigned; adding items to or removing
    /// items from the current list raises none.
    /// </summary>
    public static readonly StyledProperty<IList<PlotItem>?> PlotItemsProperty = AvaloniaProperty.Register<Plot2DArea, IList<PlotItem>?>(nameof(PlotItems));
    }
  }
