using Microsoft.Extensions.DependencyInjection;
using Dravario.One.Kernel;
using Dravario.One.UI;

namespace Dravario.One.Flim.UI;

/// <summary>
/// The FLIM tab: a FLIM document shows in a <see cref="FlimView"/> over the layout the settings keep.
/// </summary>
public sealed class FlimUIModule : IFeatureModule
{
    public string Name => "FLIM UI";

    public void ConfigureServices(IServiceCollection services) =>
        services.AddSingleton(sp => new DocumentView(typeof(FlimType), document =>
        {
            var workspace = new FlimWorkspace(sp.GetRequiredService<Settings>());
            return new FlimView(workspace) { DataContext = new FlimViewModel(document, workspace) };
        }));
}
