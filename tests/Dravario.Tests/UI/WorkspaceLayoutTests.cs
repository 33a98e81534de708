/*
 * Checks the workspace layout tree and its host control. A layout nests vertical and horizontal
 * splits of parts, each with a fixed or star size, a hidden flag and either a nested split or a
 * group of panel names. One test round-trips a tree through System.Text.Json. The other shows it
 * in a headless window, checks where named panels land and that hidden parts stay out, then
 * assigns a new layout and checks the rebuilt view.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dravario.UI.Controls;
using Xunit;
using static Dravario.UI.Controls.WorkspaceLayout;

namespace Dravario.Tests.UI;

public class WorkspaceLayoutTests
{
    /// <summary>
    /// The same web-default options are used both ways, so the second serialization can be compared
    /// text for text.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// As the round-trip checks show, a part given a number gets an absolute size and one without
    /// gets a star size.
    /// </summary>
    static WorkspaceLayout Layout(bool bottomHidden) => Down(
    [
        new Part(Across(
        [
            new Part(300, new Group(["A"])),
            new Part(new Group(["B", "C"])),
        ])),
        new Part(220, new Group(["D"])) { Hidden = bottomHidden },
    ]);

    [Fact]
    public void ALayoutSurvivesAJsonRoundTrip()
    {
        var json = JsonSerializer.Serialize(Layout(true), Web);
        var back = JsonSerializer.Deserialize<WorkspaceLayout>(json, Web);

        var split = Assert.IsType<Split>(back);
        Assert.Equal(Orientation.Vertical, split.Orientation);
        Assert.True(split.Parts[1].Hidden);
        Assert.Equal(new GridLength(220), split.Parts[1].Size);
        var row = Assert.IsType<Split>(split.Parts[0].Layout);
        Assert.Equal(Orientation.Horizontal, row.Orientation);
        Assert.True(row.Parts[0].Size.IsAbsolute);
        Assert.True(row.Parts[1].Size.IsStar);
        Assert.Equal(["B", "C"], Assert.IsType<Group>(row.Parts[1].Layout).Panels);
        Assert.Equal(json, JsonSerializer.Serialize(back, Web));
    }

    [AvaloniaFact]
    public void TheHostPlacesNamedPanelsAndLeavesHiddenPartsOut()
    {
        var panels = "ABCD".Select(c => new Border { Name = c.ToString() }).ToArray();
        var host = new WorkspaceHost { Layout = Layout(true) };
        host.Panels.AddRange(panels);
        var window = HeadlessApp.Shown(host, 800, 600);

        Assert.Same(window, TopLevel.GetTopLevel(panels[0]));
        Assert.Null(TopLevel.GetTopLevel(panels[3]));
        // Only the two-panel group becomes a tab control, and single-panel groups are placed
        // without one.
        Assert.Equal(2, host.GetVisualDescendants().OfType<TabControl>().Single().Items.Count);
        Assert.Equal(300, panels[0].Bounds.Width);

        host.Layout = Layout(false);
        // Pending dispatcher work runs here so the new layout is applied and measured before the
        // checks.
        Dispatcher.UIThread.RunJobs();

        Assert.Same(window, TopLevel.GetTopLevel(panels[3]));
        Assert.Equal(220, panels[3].Bounds.Height);
        // There is one splitter for each of the two splits.
        Assert.Equal(2, host.GetVisualDescendants().OfType<GridSplitter>().Count());
    }
}
