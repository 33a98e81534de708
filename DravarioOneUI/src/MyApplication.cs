using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace Dravario.One.UI;

/// <summary>
/// A feature's share of the Help menu: the item and the window it opens, provided by a feature and added for each one.
/// </summary>
public sealed record HelpItem(Func<TopLevel, NativeMenuItem> Make);

/// <summary>A table's row: a key chord and what it does, in the words the table shows.</summary>
public sealed record KeyRow(string Keys, string What);

/// <summary>A table's group of rows under a title, shown in a list of headed rows.</summary>
public sealed record KeyGroup(string Title, IReadOnlyList<KeyRow> Keys);
