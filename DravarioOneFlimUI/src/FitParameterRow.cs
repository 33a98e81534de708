using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.Runtime.Text;

namespace Dravario.One.Flim.UI;

/// <summary>
/// One row of the fit-parameters grid: the parameter's constant name, its guess / min / max bounds as
/// editable text, the Hold box, the headline the fitted value is shown under, and the fitted value.
/// </summary>
public sealed partial class FitParameterRow : ObservableObject
{
    /// <summary>The constant's name.</summary>
    public string Name { get; }

    /// <summary>The text over the Fitted column.</summary>
    public string FittedHead { get; }

    /// <summary>Whether the bounds apply to this row.</summary>
    public bool Limited { get; init; } = true;

    /// <summary>
    /// Called with this row and which part changed; the owner reads the row's text to apply it.
    /// </summary>
    private readonly Action<FitParameterRow, ParameterEdit> _changed;
    private bool _showing;

    public FitParameterRow(string name, string fittedHead, Action<FitParameterRow, ParameterEdit> changed)
    {
        _changed = changed;
        Name = name;
        FittedHead = fittedHead;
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

    /// <summary>Whether the row's fitted value is shown.</summary>
    [ObservableProperty]
    private bool _isShown;

    /// <summary>Updates the row from the settings without firing the per-property change handlers; the (scaled) values, not text, prevent a re-commit of unchanged boxes.</summary>
    internal void Show(double? value, bool held, double? min, double? max, double scale, bool shown)
    {
        // Set before the assignments below so the Held change handler stays silent while the row
        // mirrors the settings; cleared in finally so a throw cannot leave edits muted for good.
        _showing = true;
        try
        {
            Guess = Text(Guess, value, scale);
            Min = Text(Min, min, scale);
            Max = Text(Max, max, scale);
            Held = held;
            IsShown = shown;
        }
        finally
        {
            _showing = false;
        }
    }

    // bounds in the strategy's stored (unscaled) form are shown in the unit-scaled displayed one
    private static string Text(string box, double? value, double scale)
    {
        if (value is not double u)
        {
            // A missing bound or guess always clears its box, whatever was typed.
            return "";
        }

        // A box is rewritten only when its parsed value differs from the scaled one, so typed text
        // such as "1.50" survives a refresh that carries the same number. For example, with scale
        // 1000 and stored 0.0025, the box shows 2.5.
        return SiNumber.Parse(box.AsSpan(), "") != scale * u
            ? (scale * u).ToString("0.####", CultureInfo.CurrentCulture)
            : box;
    }

    [RelayCommand]
    private void SetGuess(string typed)
    {
        // The typed text is stored before the callback so the handler reads the new guess.
        Guess = typed;
        _changed(this, ParameterEdit.Guess);
    }

    /// <summary>One of the two bound boxes was edited.</summary>
    public void CommitLimits() => _changed(this, ParameterEdit.Limits);

    partial void OnHeldChanged(bool value)
    {
        // Only user toggles report a Hold edit; a refresh from Show would otherwise echo back into
        // the settings.
        if (!_showing)
        {
            _changed(this, ParameterEdit.Hold);
        }
    }
}

/// <summary>Which part of a <see cref="FitParameterRow"/> the user changed.</summary>
public enum ParameterEdit { Guess, Limits, Hold }
