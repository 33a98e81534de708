using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Layout;
using Dravario.UI.Controls;
using Dravario.One.Kernel;
using static Dravario.UI.Controls.WorkspaceLayout;

namespace Dravario.One.Flim.UI;

using Orientation = Avalonia.Layout.Orientation;

/// <summary>
/// The layout and crosshair of the FLIM view, kept between sessions
/// </summary>
public sealed partial class FlimWorkspace : ObservableObject
{
    /// <summary>
    /// The settings slot the layout is kept under — the layout workspace
    /// </summary>
    public const string View = "flim";

    /// <summary>
    /// The layout kept, and the crosshair
    /// </summary>
    private sealed record Keeping(WorkspaceLayout? Layout, bool? Crosshair = null);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The layout the UI starts off with — which doubles as the layout the reset command returns to
    /// </summary>
    public static readonly WorkspaceLayout Preset = Down(
    [
        new WorkspaceLayout.Part(Across(
        [
            new WorkspaceLayout.Part(300, new WorkspaceLayout.Group(["InspectorPanel"])),
            new WorkspaceLayout.Part(new WorkspaceLayout.Group(["PicturePanel"])),
            new WorkspaceLayout.Part(500, new WorkspaceLayout.Group(["DecayPanel", "PhasorPanel"])),
        ])),
        new WorkspaceLayout.Part(220, Across(
        [
            new WorkspaceLayout.Part(620, new WorkspaceLayout.Group(["FramesPanel"])),
            new WorkspaceLayout.Part(new WorkspaceLayout.Group(["TimelinePanel"])),
        ])),
    ]);

    private readonly Settings? _settings;

    /// <summary>
    /// The main layout of the UI
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLeftShown), nameof(IsRightShown), nameof(IsBottomShown))]
    private WorkspaceLayout _layout;

    /// <summary>
    /// Whether crosshair lines are drawn on the picture
    /// </summary>
    [ObservableProperty]
    private bool _crosshairOn = true;
    
    /// <summary>
    /// Creates the workspace, with the layout and the crosshair kept since the last session
    /// </summary>
    /// <param name="settings">The workspace settings, if the app keeps one</param>
    public FlimWorkspace(Settings? settings)
    {
        _settings = settings;
        var kept = Kept();
        // A kept layout is used only if it holds exactly the preset's panels, duplicates included,
        // in any order; one that gained, lost or renamed a panel falls back to the preset.
        _layout = kept.Layout is { } layout
          && Panels(layout).Order().SequenceEqual(Panels(Preset).Order())
            ? layout
            : Preset;
        // Older keepings without a crosshair field leave it null, which counts as on.
        _crosshairOn = kept.Crosshair ?? true;
    }

    /// <summary>
    /// An accidental drag can strand a panel anywhere — this always puts the layout back
    /// </summary>
    [RelayCommand]
    private void Reset() => Layout = Preset;

    /// <summary>
    /// The part of a layout a side pane is docked into — the sides are whatever they were at when
    /// the workspace was saved, and an edited layout may not have one any more
    /// </summary>
    public static WorkspaceLayout.Part? Pane(WorkspaceLayout layout, PaneSide side) => layout is WorkspaceLayout.Split
    {
        // Only a top and bottom split of exactly two parts has side panes; any other shape has
        // none at any side.
        Orientation: Orientation.Vertical,
        Parts: [var top, var bottom],
    }
        ? side == PaneSide.Bottom
            ? bottom
            : top.Layout is WorkspaceLayout.Split
            {
                // The left pane is the first part of the top row and the right pane its last, so a
                // row needs at least two parts for both to be distinct.
                Orientation: Orientation.Horizontal,
                Parts: [_, _, ..] parts,
            }
                ? parts[side == PaneSide.Left ? 0 : ^1]
                : null
        : null;

    /// <summary>
    /// Whether the left pane is shown
    /// </summary>
    public bool IsLeftShown => IsShown(PaneSide.Left);

    /// <summary>
    /// Whether the right pane is shown
    /// </summary>
    public bool IsRightShown => IsShown(PaneSide.Right);

    /// <summary>
    /// Whether the bottom pane is shown
    /// </summary>
    public bool IsBottomShown => IsShown(PaneSide.Bottom);

    /// <summary>
    /// Whether the layout has a pane at the side, and it is not hidden
    /// </summary>
    private bool IsShown(PaneSide side) => Pane(Layout, side) is { Hidden: false };

    /// <summary>
    /// Shows or hides a side pane, in the saved layout's own shape
    /// </summary>
    /// <param name="side">The side of the layout the pane is docked into</param>
    /// <param name="shown">Whether the pane is shown from now on</param>
    public void ShowPane(PaneSide side, bool shown)
    {
        // Toggling needs a two-part layout and a pane at that side; asking for the state the pane
        // already has changes nothing, so no needless save is made.
        if (Layout is not WorkspaceLayout.Split
          {
              Parts: [var first, var second],
          }
          || Pane(Layout, side) is not { } part
          || part.Hidden != shown)
        {
            return;
        }
        var toggled = part with { Hidden = !shown };
        if (side == PaneSide.Bottom)
        {
            // Replacing the layout, rather than editing the part, is what raises the change
            // notification and so saves it.
            Layout = Down([first, toggled]);
            return;
        }
        // Safe only because Pane returned a part for a left or right side, which requires the top
        // part's layout to be a horizontal split of at least two parts.
        var parts = ((WorkspaceLayout.Split)first.Layout).Parts.ToArray();
        parts[side == PaneSide.Left ? 0 : ^1] = toggled;
        Layout = Down([first with { Layout = Across(parts) }, second]);
    }

    /// <summary>
    /// The layout with the decay pane — the last one of a row that holds it — taken out of its row
    /// and docked at the right side of the whole workspace
    /// </summary>
    /// <param name="tall">The layout, split into a top and a bottom part</param>
    /// <param name="fromBottom">Whether the row came from the bottom part, so that
    /// <see cref="Unswapped"/> puts it back where it came from</param>
    /// <param name="starWidth">The width the pane takes once it is out of its row, where it had a
    /// star width there — an absolute part keeps its own</param>
    /// <returns>The swapped layout, or null where <paramref name="tall"/> has no such row</returns>
    public static WorkspaceLayout? Swapped(WorkspaceLayout tall, out bool fromBottom, double? starWidth = null)
    {
        fromBottom = false;
        if (tall is not WorkspaceLayout.Split
          {
              Orientation: Orientation.Vertical,
              Parts: [var above, var below],
          })
        {
            return null;
        }
        // The top row is tried before the bottom one, so a layout whose rows both end in the decay
        // panel swaps the top row.
        foreach (var (part, flipped) in new (WorkspaceLayout.Part, bool)[] { (above, false), (below, true) })
        {
            if (part.Layout is WorkspaceLayout.Split
              {
                  // A row of one part is skipped, since taking its last part out would leave an
                  // empty row.
                  Orientation: Orientation.Horizontal,
                  Parts.Count: > 1,
              } row
              && Holds(row.Parts[^1].Layout, "DecayPanel"))
            {
                fromBottom = flipped;
                var keep = new List<WorkspaceLayout.Part>();
                keep.AddRange(row.Parts.Take(row.Parts.Count - 1));
                // The remaining row keeps the row's own height and hidden state, so swapping back
                // restores them.
                var main = new WorkspaceLayout.Part(part.Size, Across(keep))
                {
                    Hidden = part.Hidden,
                };
                var last = row.Parts[^1];
                // A star width means nothing once the pane stands beside the whole workspace, so
                // it is given the absolute width asked for; without one it keeps its star size.
                if (!last.Size.IsAbsolute && starWidth is { } width)
                {
                    // Built anew rather than with a with-expression, so only the width and the
                    // hidden state carry over.
                    last = new(width, last.Layout) { Hidden = last.Hidden };
                }
                return Across(
                [
                    new WorkspaceLayout.Part(Down(flipped ? [above, main] : [main, below])),
                    last,
                ]);
            }
        }
        return null;
    }

    /// <summary>
    /// The layout swapped back — the pane at the right side returned to the end of the row it came
    /// from, as <see cref="Swapped"/> reported it
    /// </summary>
    /// <param name="swapped">The swapped layout</param>
    /// <param name="fromBottom">Whether the row came from the bottom part of the layout</param>
    public static WorkspaceLayout? Unswapped(WorkspaceLayout swapped, bool fromBottom)
    {
        if (swapped is not WorkspaceLayout.Split
          {
              Orientation: Orientation.Horizontal,
              Parts: [var first, var second],
          })
        {
            return null;
        }
        if (first.Layout is not WorkspaceLayout.Split
          {
              Orientation: Orientation.Vertical,
              Parts: [var above, var below],
          })
        {
            return null;
        }
        // Which row to return to comes from the caller, since the swapped shape itself no longer
        // shows it.
        var from = fromBottom
            ? below
            : above;
        if (from.Layout is not WorkspaceLayout.Split
          {
              Orientation: Orientation.Horizontal,
          } main)
        {
            return null;
        }
        // The pane goes back as the last part of its row, as it was taken; a star width replaced
        // on the way out is not restored.
        var back = @from with
        {
            Layout = Across(
            [
                .. main.Parts,
                second,
            ]),
        };
        return Down(fromBottom
            ? [above, back]
            : [back, below]);
    }

    /// <summary>
    /// Searches nested splits too, so the decay panel counts wherever it sits inside the row's last
    /// part.
    /// </summary>
    private static bool Holds(WorkspaceLayout layout, string panel) => layout switch
    {
        WorkspaceLayout.Group group => group.Panels.Contains(panel),
        WorkspaceLayout.Split split => split.Parts.Any(p => Holds(p.Layout, panel)),
        _                           => false,
    };

    /// <summary>
    /// The layout the workspace kept at its last save, and the crosshair's value
    /// </summary>
    private Keeping Kept()
    {
        // With no settings, or nothing kept under the view's slot, the workspace starts from the
        // preset with the crosshair on.
        if (_settings?.GetWorkspaces(View) is not { } kept)
        {
            return new(null);
        }
        try
        {
            // A kept value of JSON null deserialises to null, and malformed JSON throws; either
            // way the preset and a crosshair that is on are used.
            return JsonSerializer.Deserialize<Keeping>(kept, Options) ?? new(null);
        }
        catch (JsonException)
        {
            return new(null);
        }
    }

    /// <summary>
    /// Keeps the layout and the crosshair, so that the workspace starts off where the user left it
    /// </summary>
    private void Keep() => _settings?.SetWorkspaces(View, JsonSerializer.SerializeToElement(
        new Keeping(Layout == Preset ? null : Layout, CrosshairOn), Options));

    /// <summary>
    /// The panels a layout is made of
    /// </summary>
    private static IEnumerable<string> Panels(WorkspaceLayout layout) => layout switch
    {
        WorkspaceLayout.Group  group  => group.Panels,
        WorkspaceLayout.Split  split  => split.Parts.SelectMany(p => Panels(p.Layout)),
        _                             => [],
    };

    /// <summary>
    /// Keeps the layout
    /// </summary>
    /// <param name="value">The new value of the property</param>
    partial void OnLayoutChanged(WorkspaceLayout value) => Keep();

    /// <summary>
    /// Keeps the crosshair
    /// </summary>
    /// <param name="value">The new value of the property</param>
    partial void OnCrosshairOnChanged(bool value) => Keep();
}
