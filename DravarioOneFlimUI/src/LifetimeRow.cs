using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dravario.One.Flim.UI;

/// <summary>
/// One row of the fit-lifetime grid: the lifetime with its guess / min / max bounds as editable text,
/// the Hold box, and the fitted lifetime and share.
/// </summary>
public sealed partial class LifetimeRow : ObservableObject
{
    /// <summary>
    /// The owner removes the row; the row keeps no list of its own.
    /// </summary>
    private readonly Action<LifetimeRow> _remove;

    public LifetimeRow(Action<LifetimeRow> remove)
    {
        _remove = remove;
    }

    [ObservableProperty]
    private string _guess = "";

    [ObservableProperty]
    private string _min = "";

    [ObservableProperty]
    private string _max = "";

    [ObservableProperty]
    private bool _held;

    [ObservableProperty]
    private string _fitted = "";

    [ObservableProperty]
    private string _share = "";

    /// <summary>
    /// Passes itself so the owner can find and drop this exact row.
    /// </summary>
    [RelayCommand]
    private void Remove() => _remove(this);
}
