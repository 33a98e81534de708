using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Dravario.One.UI;

namespace Dravario.One.Flim.UI;

using Orientation = Avalonia.Layout.Orientation;

/// <summary>
/// The whole FLIM surface: the image, the decay and its fit, the phasor, the spectrum, the frames and the timeline.
/// </summary>
public partial class FlimView : UserControl, ITabMenus
{
    /// <summary>The tooltip of the IRF-source picker.</summary>
    public const string IrfSourceTip = "Read the IRF off the picked decay under its tail's fit, or fit it to the IRF that File ▸ Load IRF… loaded";

    /// <summary>The tooltip of the defaults button: the kind's spans and the preview's window go back to the decay's own.</summary>
    public const string DefaultSpansTip =
        "The kind's spans and the preview's window back to the decay's own";

    /// <summary>The tooltip of the model's scope picker.</summary>
    public const string ModelScopeTip =
        "The model every root is fitted with, or this frame's or region's own, a copy from here on";

    /// <summary>
    /// An AsyncRelayCommand by default reports it cannot execute while a run is still in progress,
    /// so a second run does not start over the first.
    /// </summary>
    private readonly AsyncRelayCommand _everyFrame;

    private TopLevel? _top;

    private bool _swapped;

    private bool _fromBottom;

    private bool _showing;

    /// <summary>The decay's column's width the caller set; null while none is held.</summary>
    private double? _columnWidth;

    private readonly IReadOnlyList<NativeMenuItem> _export;

    /// <summary>The Keyboard Shortcuts window, open while the view is.</summary>
    private KeysWindow? _keys;

    /// <summary>
    /// Static, so one handler is shared by every FlimView instance rather than held per view.
    /// </summary>
    private static Action<object>? _handler;

    /// <summary>
    /// Avalonia needs a parameterless constructor to build the view from markup; each such view
    /// gets its own new workspace, built with null.
    /// </summary>
    public FlimView() : this(new FlimWorkspace(null))
    {
    }

    private readonly FlimWorkspace _workspace;

    /// <summary>The view over <paramref name="workspace"/>'s layout; its data context is a <see cref="FlimViewModel"/>.</summary>
    public FlimView(FlimWorkspace workspace)
    {
        _workspace = workspace;
        InitializeComponent();
        // A layout kept swapped comes back swapped, from the top row as Swapped takes it first.
        _swapped = workspace.Layout is Dravario.UI.Controls.WorkspaceLayout.Split { Orientation: Orientation.Horizontal };
        _everyFrame = new AsyncRelayCommand(() => Model is { } model ? model.RunJob(model.Fits.FitAll) : Task.CompletedTask);
        EveryFrameButton.Command = _everyFrame;
        _export = [Row("_Export…", ExportAll)];
        Load = [Row("Load _IRF…", LoadIrf)];
        Menu = Menus();
        Host.Bind(Dravario.UI.Controls.WorkspaceHost.LayoutProperty, new Avalonia.Data.Binding(nameof(FlimWorkspace.Layout)) { Source = workspace });
        Pane(LeftToggle, Dravario.UI.Controls.PaneSide.Left, nameof(FlimWorkspace.IsLeftShown));
        Pane(RightToggle, Dravario.UI.Controls.PaneSide.Right, nameof(FlimWorkspace.IsRightShown));
        Pane(BottomToggle, Dravario.UI.Controls.PaneSide.Bottom, nameof(FlimWorkspace.IsBottomShown));
        SwapButton.Click += (_, _) => Swap();
        ResetButton.Click += (_, _) => Reset();
        PictureArea.PointerMoved += (_, e) => { Hover(e.GetPosition(Picture)); OnPictureMoved(e); };
        PictureArea.PointerExited += (_, _) => Hover(null);
        AddHandler(KeyDownEvent, OnEnter, RoutingStrategies.Tunnel);
        // The flyout's content lives in a popup outside the view's tree, so it takes the same handler.
        LevelsPanel.AddHandler(KeyDownEvent, OnEnter, RoutingStrategies.Tunnel);
        AddHandler(LostFocusEvent, OnLimitBoxLeft);
        Edit = [Row("_Undo", () => Model?.History.Undo(), "Ctrl+Z"), Row("_Redo", () => Model?.History.Redo(), "Ctrl+Y")];
        PictureArea.PointerPressed += OnPicturePressed;
        PictureArea.PointerReleased += OnPictureReleased;
        Picture.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                ShowPicture();
        };
        CursorTable.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => CursorRow());
        CursorHeads.ItemsPanel = HorizontalItemsPanel;
        CursorHeads.ItemTemplate = HeadTemplate;
        CursorHeads.ItemsSource = new[] { new { Name = "Cursor", Width = 118.0 }, new { Name = "Means", Width = 250.0 }, new { Name = "Colour", Width = 150.0 } };
        PhasorArea.PointerPressed += OnPhasorPressed;
        PhasorArea.PointerMoved += OnPhasorMoved;
        PhasorArea.PointerReleased += OnPhasorReleased;
        PhasorImage.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                ShowPhasor();
        };
    }
}
