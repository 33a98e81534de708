/*
 * Observable tile state whose shown flag follows whether an image is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dravario.UI.Raster;

namespace Dravario.One.Flim.UI;

public sealed partial class TileSlot : ObservableObject
{
    public int Component { get; set; } = -1;

    /// <summary>
    /// Setting Image also raises a change notification for IsShown, which is derived from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShown))]
    private RasterImage? _image;

    public bool IsShown => Image is not null;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isPicked;
}
