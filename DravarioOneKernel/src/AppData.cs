#nullable enable
namespace Dravario.One.Kernel;

/// <summary>
/// What this is: where the application keeps its own files by default: the user's settings,
/// license and recent files in <see cref="Folder"/>, the devices' profiles in <see cref="Profiles"/>.
/// </summary>
/// <remarks>A test or a try hands <see cref="KernelServices.AddKernel"/> folders of its own instead.</remarks>
public static class AppData
{
    /// <summary>The user's own folder: under the roaming application data (on Linux $XDG_CONFIG_HOME or ~/.config).</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Dravario", "One");

    /// <summary>
    /// The machine's profiles: every account's on Windows (ProgramData); elsewhere the machine-wide
    /// folder is not a user's to write in, so the profiles are kept with the user's files.
    /// </summary>
    public static string Profiles => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Dravario", "One", "Profiles")
        : Path.Combine(Folder, "Profiles");
}
