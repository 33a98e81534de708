using System.Collections.Generic;
using Avalonia.Controls;

namespace Dravario.One.UI;

/// <summary>
/// A tab's share of the menus: what it loads, what it exports, its own menu, and the rows
/// it adds to Edit, View, and Help. Edit, View, and Help default to holding nothing,
/// so only a tab that puts something there names them.
/// </summary>
public interface ITabMenus
{
    /// <summary>The rows the tab adds to the Edit menu; none by default.</summary>
    public IReadOnlyList<NativeMenuItem> Edit => [];

    /// <summary>The rows the tab adds to the View menu; none by default.</summary>
    public IReadOnlyList<NativeMenuItem> View => [];

    /// <summary>
    /// Unlike Edit, View and Help, the Load, Export and Menu members have no default, so every tab
    /// must supply them.
    /// </summary>
    IReadOnlyList<NativeMenuItem> Load { get; }

    IReadOnlyList<NativeMenuItem> Export { get; }

    /// <summary>The rows the tab adds to the Help menu; none by default.</summary>
    public IReadOnlyList<NativeMenuItem> Help => [];

    NativeMenuItem Menu { get; }
}
