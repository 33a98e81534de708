#nullable enable
using Microsoft.Extensions.DependencyInjection;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the composition root of the kernel: whoever builds the container calls
/// this once, and builds the features and their modules next to it.
/// </summary>
public static class KernelServices
{
    /// <summary>
    /// Adds <see cref="AppKernel"/> and the services it reads, each under the file it
    /// keeps in <paramref name="appData"/>.
    /// </summary>
    /// <param name="appData">The folder the one's own settings are in.</param>
    /// <param name="profiles">The folder the profiles are in.</param>
    /// <param name="remoteAccess">The boundary, handed to <see cref="Settings"/>.</param>
    /// <param name="everything">Don't care about the license: every feature for any device; for a source copy.</param>
    /// <param name="time"><see cref="Entitlements.Today"/>, and nothing else's; for tests.</param>
    /// <param name="demo">This build of what <see cref="Edition"/> describes: the license file is
    /// neither read nor written, and <see cref="Entitlements"/> grants everything
    /// whatever is asked of it.</param>
    /// <returns>Nothing has been started: the container is not built here.</returns>
    public static IServiceCollection AddKernel(this IServiceCollection services,
        string appData, string profiles, RemoteAccess? remoteAccess = null, bool everything = false,
        TimeProvider? time = null, bool demo = false)
    {
        // Each is a singleton: one kernel, one notice list and one of each store for the whole
        // container.
        services.AddSingleton<AppKernel>();
        // Notices lives for the whole run, so recovered problems said at startup are still there
        // to be read later.
        services.AddSingleton<Notices>();
        // What this is: the distribution itself, so a view asks the Edition rather than re-reads
        // the environment for a mark an edition's assembly could not defeat.
        services.AddSingleton(new Edition(demo));
        // Each file sits under appData under a fixed name; two kernels given the same folder would
        // share these files.
        // A file set aside at the start is said in Notices, for the shell to show.
        services.AddSingleton(sp => Said(sp, new Settings(sp.GetRequiredService<AppKernel>(),
            Path.Combine(appData, "settings.json"), remoteAccess), s => s.LoadError));
        // demo forces everything, so the Demo grants all features even if everything was not asked
        // for.
        services.AddSingleton(sp => Said(sp, new Entitlements(sp.GetRequiredService<AppKernel>(),
            Path.Combine(appData, "license.txt"), everything || demo, time, demo), e => e.LoadError));
        services.AddSingleton(sp => Said(sp, new RecentFiles(sp.GetRequiredService<AppKernel>(),
            Path.Combine(appData, "recent.json")), r => r.LoadError));
        // Built by the container from their constructors, unlike the file-backed services, which
        // get their paths here.
        services.AddSingleton<DocumentList>();
        services.AddSingleton<DeviceList>();
        // Built here rather than by the container, so the profile folder is fixed at registration.
        services.AddSingleton(new ProfileStore(profiles));
        // The slot behind both scoped roots below, created before the root it is filled for.
        services.AddScoped<ScopeSlot>();
        // Resolvable only in a scope opened for one Document, once the slot has been filled.
        services.AddScoped(sp => sp.GetRequiredService<ScopeSlot>().Document
            ?? throw new InvalidOperationException("A Document is resolved in a document's scope"));
        // Resolvable only in a scope opened for a Device; same reason as a Document above.
        services.AddScoped(sp => sp.GetRequiredService<ScopeSlot>().Device
            ?? throw new InvalidOperationException("A Device is resolved in a device's scope"));
        // Returned for chaining; nothing is resolved yet, so no file is read until the container
        // resolves these services.
        return services;
    }

    /// <summary>Says the service's load error, if any, in the container's Notices.</summary>
    static T Said<T>(IServiceProvider services, T service, Func<T, string?> loadError)
    {
        if (loadError(service) is { } error)
            services.GetRequiredService<Notices>().Say(error);
        return service;
    }
}

/// <summary>What a document's or a device's scope is told of that is not its own.</summary>
sealed class ScopeSlot
{
    /// <summary>The Document a document's scope is resolved for.</summary>
    public Document? Document { get; set; }

    /// <summary>The Device a device's scope is resolved for.</summary>
    public Device? Device { get; set; }
}
