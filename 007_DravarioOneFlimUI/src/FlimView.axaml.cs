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
using Dravario.One.Flim.Model.Decay;
using Dravario.One.Flim.Model.Orchestration;
using Dravario.One.UI;

namespace Dravario.One.Flim.UI;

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
}
