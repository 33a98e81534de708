using Avalonia.Controls;

namespace Dravario.One.UI;

/// <summary>A page of its own in a tab, such as Settings; features add theirs to the services as singletons.</summary>
public sealed record Tool(string Name, Func<IServiceProvider, Control> Make);
