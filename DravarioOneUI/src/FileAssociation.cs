/*
 * Registers a per-user Windows file association. The extension maps to a program id whose icon and
 * open command point at the given executable. Other program ids under the same root for that
 * extension are then removed from Explorer's open-with list, and the shell is told that
 * associations changed.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Dravario.One.UI;

public static class FileAssociation
{
    private const int ShcneAssocChanged = 0x08000000;
    public const string Root = "Dravario.One";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags,
        nint item1, nint item2);

    private const string FileExts =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts";

    /// <summary>
    /// The negative index selects the icon by resource id, so IconOf(@"C:\a.exe", 3) gives
    /// "C:\a.exe",-3.
    /// </summary>
    public static string IconOf(string exe, int icon) => $"\"{exe}\",-{icon}";

    /// <summary>
    /// Matches any other program id that starts with Root and ends in the extension, such as Root +
    /// ".Beta.txt" for "txt".
    /// </summary>
    public static bool IsSibling(string name, string progId, string ext)
        => name != progId && name.StartsWith(Root, StringComparison.Ordinal)
            && name.EndsWith("." + ext, StringComparison.Ordinal);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void Register(string id, string extension, string exe, int icon)
    {
        string progId = id + "." + extension;

        using RegistryKey classes =
            Registry.CurrentUser.CreateSubKey(@"Software\Classes");
        using (RegistryKey ext = classes.CreateSubKey("." + extension))
            ext.SetValue("", progId);

        using RegistryKey prog = classes.CreateSubKey(progId);
        prog.SetValue("", $"Dravario {extension} file");

        using (RegistryKey di = prog.CreateSubKey("DefaultIcon"))
            di.SetValue("", IconOf(exe, icon));

        // Quoting %1 lets a path containing spaces reach the executable as one argument.
        using (RegistryKey cmd = prog.CreateSubKey(@"shell\open\command"))
            cmd.SetValue("", $"\"{exe}\" \"%1\"");

        SweepSiblings(progId, extension);
        // Tells the shell so Explorer picks up the new icon and handler.
        SHChangeNotify(ShcneAssocChanged, 0, 0, 0);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SweepSiblings(string progId, string extension)
    {
        using RegistryKey? list = Registry.CurrentUser.OpenSubKey(
            $@"{FileExts}\.{extension}\OpenWithProgids",
            writable: true);
        if (list == null) return;
        foreach (string name in list.GetValueNames())
            if (IsSibling(name, progId, extension))
                list.DeleteValue(name, false);
    }
}
