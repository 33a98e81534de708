#nullable enable
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.One.Kernel;

/// <summary>
/// What whatever composes this application is built of is: their services, in one
/// container, where "whatever" is nothing this knows of.
/// </summary>
/// <remarks>What a module does not know of is what an implementation's constructor
/// asks for.</remarks>
/// <example>
/// <code language="cs">
/// public sealed class MyModule : IFeatureModule
/// {
///     public string Name => "my";
///
///     public void ConfigureServices(IServiceCollection services) =>
///         services.AddSingleton&lt;MyRules&gt;().AddSingleton&lt;Feature&gt;();
///
///     public void Start(IServiceProvider services) =>
///         services.GetRequiredService&lt;Feature&gt;().Run();
/// }
/// </code>
/// </example>
public interface IFeatureModule
{
    /// <summary>The one this is composed under.</summary>
    public string Name { get; }

    /// <summary>Declares this feature's services; no instances, nothing started here.</summary>
    public void ConfigureServices(IServiceCollection services);

    /// <summary>Glue between the services: runs once, once the container is built.</summary>
    public void Start(IServiceProvider services) { }
}
