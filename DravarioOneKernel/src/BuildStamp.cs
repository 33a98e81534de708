#nullable enable
using System.Reflection;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: what a build stamped its assembly with: the version, and the metadata
/// (BuildHash, BuildDate) a build may add; "" for whatever a build did not stamp.
/// </summary>
public static class BuildStamp
{
    /// <summary>The informational version without the "+…" a build appends, else the assembly version.</summary>
    public static string Version(Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? assembly.GetName().Version?.ToString() ?? "";

    /// <summary>The value stamped under <paramref name="key"/>; "" when there is none.</summary>
    public static string Metadata(Assembly assembly, string key) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? "";
}
