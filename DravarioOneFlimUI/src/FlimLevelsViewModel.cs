using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.Forky;
using Dravario.Runtime.Colors;
using Dravario.UI.Plot;
using ArgbColor = Dravario.Runtime.Colors.ArgbColor;

namespace Dravario.One.Flim.UI;

/// <summary>
/// The levels dialog of the Flim graph: the histogram of the photons, the lifetime or an amplitude tile, a window dragged on it, and the gamma and contrast knobs
/// below.
/// </summary>
public sealed partial class FlimLevelsViewModel : ObservableObject
{
    /// <summary>The narrowest lifetime window, ns.</summary>
    private const double FewestNanoseconds = 0.1;

    /// <summary>The narrowest photons window.</summary>
    private const double FewestPhotons = 1d;

    private readonly FlimViewModel _root;
    private readonly bool _lifetime;

    private FlimAnalysis _shown;
    private Recording _recording;
    private Histogram _photons;
    private Histogram _lifetimes;
    private FlimPicture _picture;
    /// <summary>The lifetimes axis is fitted to the histogram once; only a new recording restates it.</summary>
    private bool _axisHeld;
    /// <summary>The histogram span the axis was last fitted to; the axis follows the source only when that span changes.</summary>
    private (double From, double To)? _fittedSpan;

    /// <summary>While dragging the window; the document's window isn't shown then.</summary>
    private bool _windowDragged;

    /// <summary>What the dialog is about.</summary>
    private enum Kind
    {
        /// <summary>The photons of the shown picture.</summary>
        Photons,
        /// <summary>The lifetimes of the shown picture.</summary>
        Lifetime,
        /// <summary>One amplitude of the shown picture; <see cref="_component"/> says which.</summary>
        Amplitude,
    }

    /// <summary>What the dialog is about.</summary>
    private Kind _kind;
    private int _component = -1;

    /// <summary>Photons are counts, and a tenth of one is never the end meant.</summary>
    private double Fewest => _lifetime ? FewestNanoseconds : FewestPhotons;

    /// <summary>What the dialog is named after.</summary>
    [ObservableProperty]
    private string _title = "Photons";

    /// <summary>Whether the lifetimes dialog is shown; some display modes have no lifetime.</summary>
    [ObservableProperty]
    private bool _isShown = true;

    /// <summary>Whether gamma applies to what the dialog is about: not to the lifetime.</summary>
    [ObservableProperty]
    private bool _hasGamma;

    /// <summary>Whether contrast applies to what the dialog is about: not to the lifetime.</summary>
    [ObservableProperty]
    private bool _hasContrast;

    /// <summary>Whether the dialog is about the lifetime.</summary>
    [ObservableProperty]
    private bool _hasHistogram;

    /// <summary>Whether the crosshair is on.</summary>
    [ObservableProperty]
    private bool _hoverShown;

    /// <summary>The pixel under the crosshair, in the values plotted: photons, the lifetime in ns, or the amplitude.</summary>
    [ObservableProperty]
    private double _hoveredValue = double.NaN;

    /// <summary>The histogram under the window, in the values plotted: counts of pixels in bins, drawn as steps.</summary>
    [ObservableProperty]
    private IReadOnlyList<PlotItem> _histogram = [];

    /// <summary>The window's lower end, in the values plotted.</summary>
    [ObservableProperty]
    private double _from;

    /// <summary>The window's upper end, in the values plotted.</summary>
    [ObservableProperty]
    private double _to;

    /// <summary>The window's lower end as shown in its field.</summary>
    [ObservableProperty]
    private string _fromText = "";

    /// <summary>The window's upper end as shown in its field.</summary>
    [ObservableProperty]
    private string _toText = "";

    /// <summary>What the window is drawn with: hues for the lifetime, greys otherwise.</summary>
    [ObservableProperty]
    private IReadOnlyList<ArgbColor> _palette = GreyRamp;

    public static IReadOnlyList<ArgbColor> LifetimeHues { get; } = Palettes.Sample(Palettes.Spectrum(), 256);

    public static IReadOnlyList<ArgbColor> GreyRamp { get; } = PictureBot.Gray;

    /// <summary>The shown span of the histogram, independent of the window's ends.</summary>
    [ObservableProperty]
    private PlotViewRange _axis = new(0, 1);

    /// <summary>How far the chart may be panned and zoomed.</summary>
    [ObservableProperty]
    private PanZoomConstraints _limits = PanZoomConstraints.None;

    /// <summary>Tone of the shown picture.</summary>
    [ObservableProperty]
    private double _gammaValue = 1.0;

    /// <summary>Saturation coefficient of the shown picture, in percent.</summary>
    [ObservableProperty]
    private double _contrastValue = 100.0;

    /// <summary>The brightest photon count of the photons histogram; the ceiling of the photons window.</summary>
    private double _brightest = 1.0;

    internal FlimLevelsViewModel(FlimViewModel root, FlimGraph graph, bool lifetime)
    {
        _root = root;
        _lifetime = lifetime;
        var bridge = root.Bridge;
        bridge.Watch(root.Document.Content, analysis =>
        {
            _shown = analysis;
            if(analysis is null)
            {
                return;
            }
            GammaValue = analysis.Display.Gamma;
            ShowContrast();
            Resolve();
        });
        if(lifetime)
        {
            bridge.Watch(graph.Recording.Recording, recording =>
            {
                // A recording with a different path lets the lifetimes axis be fitted again; a
                // repeated one keeps the axis the user panned or zoomed.
                _axisHeld &= _recording?.Path == recording?.Path;
                _recording = recording;
            });
            bridge.Watch(graph.LifetimeHistogram.Histogram, lifetimes =>
            {
                _lifetimes = lifetimes;
                HoldLifetimesAxis(lifetimes);
                ShowHistogram();
            });
        }
        else
        {
            bridge.Watch(graph.PhotonsHistogram.Histogram, photons =>
            {
                _photons = photons;
                ShowBrightest(photons);
                if(_kind == Kind.Photons)
                {
                    ShowHistogram();
                }
            });
        }
        // The shown picture carries its own windows.
        root.PictureShown += () =>
        {
            _picture = root.ShownPicture;
            if(_kind == Kind.Amplitude)
            {
                ShowHistogram();
            }
            Show(_picture);
        };
        root.PropertyChanged += (_, e) =>
        {
            if(e.PropertyName is nameof(FlimViewModel.PickedView))
            {
                Resolve();
            }
            else if(e.PropertyName is nameof(FlimViewModel.CrosshairOn) or nameof(FlimViewModel.HoveredPixel) or nameof(FlimViewModel.HoveredLifetime))
            {
                ShowHover();
            }
        };
        Resolve();
    }

    /// <summary>The pixel under the crosshair, in the values plotted: photons, the lifetime, or the shown amplitude.</summary>
    private void ShowHover()
    {
        HoverShown = _root.CrosshairOn;
        var picture = _root.ShownPicture;
        if(_root.HoveredPixel is not (int x, int y) || picture is null)
        {
            HoveredValue = double.NaN;
            return;
        }
        var image = picture.Image;
        if(x < 0 || x >= image.Width || y < 0 || y >= image.Height)
        {
            HoveredValue = double.NaN;
            return;
        }
        var index = y * image.Width + x;
        HoveredValue = _kind switch
        {
            Kind.Photons => image.Photons[index],
            Kind.Lifetime => _root.HoveredLifetime,
            _ => picture.Map is {} solved && _component < solved.Lifetimes.Length && solved.Amplitudes[_component][index] > 0 ? solved.Amplitudes[_component][index] : double.NaN,
        };
    }

    /// <summary>Works out what the dialog is about from the picked view: the lifetime, an amplitude, or the photons.</summary>
    private void Resolve()
    {
        var pickedView = _root.PickedView;
        var mode = _shown?.Display.Mode ?? default;
        var noLifetime = mode is FlimMode.Intensity;
        if(_lifetime)
        {
            // Intensity and counts modes have no lifetime, so the lifetimes dialog hides in them.
            IsShown = !noLifetime;
        }
        // A picked tab of 0 or more means an amplitude; a negative one means photons.
        var kind = _lifetime ? Kind.Lifetime : pickedView >= 0 ? Kind.Amplitude : Kind.Photons;
        var component = _lifetime ? -1 : pickedView;
        // A switch of kind or of amplitude means the old axis and drag state belong to another
        // histogram, so both are reset below.
        var newSource = kind != _kind || component != _component;
        _kind = kind;
        _component = component;
        Title = kind switch
        {
            Kind.Photons => "Photons",
            Kind.Lifetime => "Lifetime, ns",
            _ => $"A{(char)('₁' + pickedView)}",
        };
        Palette = _lifetime ? LifetimeHues : GreyRamp;
        HasContrast = HasGamma = kind is not Kind.Lifetime;
        HasHistogram = kind is Kind.Lifetime;
        ShowHover();
        if(newSource)
        {
            // Clearing the remembered span makes ShowHistogram refit the axis to the new source.
            _fittedSpan = null;
            _windowDragged = false;
        }
        ShowHistogram();
        Show(_picture);
    }

    /// <summary>Puts the histogram on the chart, and fits the axis to it when its span changes; the lifetimes axis is held elsewhere.</summary>
    private void ShowHistogram()
    {
        var histogram = Current();
        Histogram = Plotted(histogram);
        // The lifetimes axis is left to HoldLifetimesAxis, which fits it once per recording
        // instead of on every new histogram.
        if(_lifetime || histogram is null)
        {
            return;
        }
        var source = (histogram.From, histogram.To);
        if(_fittedSpan != source)
        {
            _fittedSpan = source;
            Axis = new PlotViewRange(histogram.From, histogram.To);
            // The photons and amplitude charts pan between 0 and the histogram's top, zoomed no
            // narrower than one count.
            Limits = new PanZoomConstraints(0, histogram.To, 1);
        }
    }

    private Histogram Current() => _kind switch { Kind.Photons => _photons, Kind.Lifetime => _lifetimes, _ => Tile()?.Histogram };

    private AmplitudeTile Tile() => _picture?.Tiles.FirstOrDefault(t => t.Component == _component);

    /// <summary>Puts the contrast and the window of <paramref name="picture"/> — the shown amplitude's in amplitudes mode — onto the dialog.</summary>
    private void Show(FlimPicture? picture)
    {
        if(picture is null)
        {
            return;
        }
        // The photons window's top feeds the contrast shown while there is no document.
        _photonsTo = picture.Window.To;
        ShowContrast();
        // While dragging, the document's window echoing back would move the ends under the
        // pointer, so only the contrast is refreshed.
        if(_windowDragged)
        {
            return;
        }
        var window = _kind switch
        {
            Kind.Photons => (PhotonWindow?)picture.Window,
            Kind.Lifetime => picture.LifetimeWindow is {} l ? new PhotonWindow(l.From, l.To) : null,
            _ => Tile()?.Window,
        };
        if(window is {} w)
        {
            From = w.From;
            To = w.To;
            ShowWindow();
        }
    }

    /// <summary>Sets the gamma, and turns the log scale off where it was on.</summary>
    [RelayCommand]
    private void SetGammaValue(double gamma) => _root.Run(() =>
    {
        _root.Commands.SetGamma(gamma);
        if(_shown?.Display.Log is true)
        {
            _root.Commands.SetLog(false);
        }
    });

    /// <summary>The knob, in percent; the document keeps it as a fraction.</summary>
    [RelayCommand]
    private void SetContrast(double percent) => _root.Run(() => _root.Commands.SetContrast(percent / 100.0));

    private double _photonsTo;

    /// <summary>The saturation coefficient in percent; without a document, the photons window's top over the brightest count.</summary>
    private void ShowContrast()
    {
        // A document contrast wins; the quotient only stands in while no analysis is shown.
        // Example: a window top of 128 over a brightest count of 256 reads 50.
        ContrastValue = 100 * (_shown?.Display.Contrast ?? _photonsTo / _brightest);
    }

    private void ShowBrightest(Histogram photons)
    {
        if(photons is null)
        {
            return;
        }
        // The top bin edge less one is taken as the brightest count, and it is never below 1, so
        // the contrast quotient never divides by zero. Example: a histogram ending at 257 gives
        // 256.
        _brightest = Math.Max(1, photons.To - 1);
        ShowContrast();
    }

    /// <summary>The histogram drawn step by step: each bin at its left edge, and the last bin again at the right end.</summary>
    private static IReadOnlyList<PlotItem> Plotted(Histogram? histogram)
    {
        if(histogram is null)
        {
            return [];
        }
        var bins = histogram.Counts;
        // Equal bins across the span; the extra last point repeats the final count at the right
        // edge so the last step is drawn its full width.
        var step = (histogram.To - histogram.From) / bins.Length;
        var points = new PlotPoint[bins.Length + 1];
        for(var i = 0; i < bins.Length; i++)
        {
            points[i] = new(histogram.From + i * step, bins[i]);
        }
        // This expects at least one bin: an empty Counts array has no last element to index.
        points[^1] = new(histogram.To, bins[^1]);
        return [new PlotItem { Points = points, Color = (ArgbColor)"#808080", Style = PlotItemStyle.Stairs }];
    }

    /// <summary>The drag goes on: the ends show as they're dragged, and the window is committed as it moves.</summary>
    public void DragWindow()
    {
        _windowDragged = true;
        // The ends show clamped in their fields while From and To keep the raw drag positions.
        ShowEnds();
        CommitWindow(); 
    }

    public void DropWindow()
    {
        _windowDragged = false;
        // The last position is committed once more after the drag flag is cleared, and the window
        // is then brought into view.
        CommitWindow();
        ShowWindow();
    }

    /// <summary>Commits the window as it lies now; a swapped pair is put in order.</summary>
    private void CommitWindow() => Commit(Math.Min(From, To), Math.Max(From, To));

    /// <summary>Accepts a window, clamped above nothing and below the ceiling, at least <see cref="Fewest"/> wide.</summary>
    private void Commit(double from, double to)
    {
        _root.Run(() =>
        {
            var ceiling = Ceiling ?? double.PositiveInfinity;
            // The lower end is held at least Fewest below the ceiling, so the upper end always has
            // room; with no ceiling both bounds stay open. Example: photons with a ceiling of 50
            // clamp a lower end of 70 to 49.
            from = Math.Clamp(from, 0, Math.Max(0, ceiling - Fewest));
            // The upper end is at least Fewest above the lower end; when the lower end already
            // sits at the ceiling, the upper bound widens past it rather than handing Math.Clamp a
            // max below its min.
            to = Math.Clamp(to, from + Fewest, Math.Max(ceiling, from + Fewest));
            switch(_kind)
            {
                case Kind.Photons:
                    _root.Commands.SetPhotonWindow(new PhotonWindow(from, to));
                    return;
                case Kind.Lifetime:
                    _root.Commands.SetLifetimeWindow(new TimeWindow(from, to));
                    return;
            }
            _root.Commands.SetAmplitudeWindow(_component, new PhotonWindow(from, to));
        });
    }

    /// <summary>What a window's top may be: the brightest count for photons, the histogram's top for an amplitude, nothing for the lifetime.</summary>
    private double? Ceiling => _kind switch
    {
        Kind.Photons => _brightest,
        Kind.Amplitude => Tile()?.Histogram is {} h ? Math.Max(1, h.To - 1) : null,
        _ => null,
    };

    /// <summary>
    /// Only the text is clamped; the ends themselves keep their values.
    /// </summary>
    private double Clamped(double end) => Math.Clamp(end, 0, Ceiling ?? double.PositiveInfinity);

    /// <summary>The lower end as typed.</summary>
    [RelayCommand]
    private void SetFrom(string typed) => Commit(FlimViewModel.Number(typed), To);

    /// <summary>The upper end as typed; the lower end moves down to keep the window open.</summary>
    [RelayCommand]
    private void SetTo(string typed)
    {
        var to = FlimViewModel.Number(typed);
        // The lower end drops to stay at least Fewest under the typed top. Example: with From 5
        // and a typed 3 in ns, the window becomes 2.9 to 3.
        Commit(Math.Min(From, to - Fewest), to);
    }

    /// <summary>Drops the window back to the automatic one.</summary>
    [RelayCommand]
    private void Auto() => _root.Run(() =>
    {
        switch(_kind)
        {
            case Kind.Photons:
                _root.Commands.SetPhotonWindow(null);
                return;
            case Kind.Lifetime:
                _root.Commands.SetLifetimeWindow(null);
                return;
        }
        _root.Commands.SetAmplitudeWindow(_component, null);
    });

    /// <summary>Fits the lifetimes axis to the histogram once per recording, and sets the automatic window where the document has none.</summary>
    private void HoldLifetimesAxis(Histogram histogram)
    {
        if(_axisHeld || histogram is null)
        {
            return;
        }
        Axis = new PlotViewRange(histogram.From, histogram.To);
        Limits = new PanZoomConstraints(0, histogram.To, FewestNanoseconds);
        _axisHeld = true;
        // A fresh lifetimes histogram seeds the document with its automatic window only when the
        // document has no lifetime window.
        if(_shown?.Display.Lifetime is null)
        {
            _root.Run(() => _root.Commands.SetLifetimeWindow(new TimeWindow(histogram.AutoFrom, histogram.AutoTo)));
        }
        ShowWindow();
    }

    private void ShowEnds()
    {
        var current = CultureInfo.CurrentCulture;
        FromText = Clamped(From).ToString("0.##", current);
        ToText = Clamped(To).ToString("0.##", current);
    }

    /// <summary>Shows the ends, and widens the chart's shown region to take in the window with a margin; it never narrows.</summary>
    private void ShowWindow()
    {
        ShowEnds();
        var from = Math.Min(From, To);
        var to = Math.Max(From, To);
        // Before the lifetimes axis is fitted there is nothing to widen.
        if(_lifetime && !_axisHeld)
        {
            return;
        }
        var view = Axis;
        // A window already inside the shown span leaves the axis as it is.
        if(from >= view.Min && to <= view.Max)
        {
            return;
        }
        // A quarter of the window's width is added on each side it sticks out. Example: a window
        // of 10 to 30 past an axis ending at 20 widens the top to 35.
        var margin = (to - from) / 4;
        // The axis only grows and never goes below zero.
        var next = new PlotViewRange(Math.Max(0, Math.Min(view.Min, from - margin)), Math.Max(view.Max, to + margin));
        Axis = next;
        // The pan ceiling keeps the higher of the new top and the old limit, so earlier room is
        // never taken away.
        Limits = new PanZoomConstraints(0, Math.Max(next.Max, Limits.UpperMax ?? 0), Fewest);
    }
}
