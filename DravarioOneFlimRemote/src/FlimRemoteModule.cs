using Microsoft.Extensions.DependencyInjection;
using Dravario.One.Kernel;
using Dravario.One.Remote;

namespace Dravario.One.Flim.Remote;

/// <summary>The FLIM methods on the remote: composed beside <see cref="FlimModule"/> and <see cref="RemoteModule"/>,
/// it gives the host <see cref="FlimService"/> to map.</summary>
public sealed class FlimRemoteModule : IFeatureModule
{
    public string Name => "FLIM remote";

    public void ConfigureServices(IServiceCollection services) =>
        services.AddSingleton(new RemoteService((kernel, host) => new FlimService(kernel).Map(host)));
}
