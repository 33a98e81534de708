#nullable enable
namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the optional profile per serial, kept on the one's PC rather than in
/// a project or on a device: what is there is the machine's own, and a serial can
/// have one that wins while it is there (<see cref="Get{T}"/>).
/// </summary>
/// <remarks>
/// A serial is used as a file name as it is: the profile is the file named after it,
/// tagged with its format as every <see cref="OneJsonFile"/> is.
/// </remarks>
public sealed class ProfileStore
{
    /// <summary>
    /// Never reassigned after construction.
    /// </summary>
    string _folder;

    /// <summary>Where the profiles are: made the first time one is put.</summary>
    public ProfileStore(string folder) => _folder = folder;

    /// <summary>Where the profiles are.</summary>
    public string Folder => _folder;

    /// <summary>The file the one of the profile of <paramref name="serial"/> is at, whether or not it is there.</summary>
    public string PathOf(string serial) => Path.Combine(_folder, serial + ".json");

    /// <summary>The profile of the serial: null for a serial that has none of its own.</summary>
    /// <exception cref="InvalidDataException">The one there is, is not read back by one that is tagged <paramref name="format"/>.</exception>
    public T? Get<T>(string serial, string format) where T : class
    {
        // The serial is used as given, so a serial holding path separators names a file elsewhere.
        var path = PathOf(serial);
        // Unlike GetAll, a bad file here throws rather than being skipped.
        return File.Exists(path) ? OneJsonFile.Read<T>(path, format) : null;
    }

    /// <summary>Keeps the profile of the serial: from now on the one that machine uses.</summary>
    public void Put<T>(string serial, string format, T profile)
    {
        // Runs before every write, but does its work only when the folder is missing.
        Prepare();
        OneJsonFile.Write(PathOf(serial), format, profile);
    }

    /// <summary>
    /// The profiles there are, keyed by their serials, in key order; one that does not
    /// read back is not used here, and is not there, on like terms with one that is no
    /// profile of <paramref name="format"/>'s.
    /// </summary>
    public IReadOnlyList<(string Serial, T Profile)> GetAll<T>(string format) where T : class
    {
        // A folder not yet made means no profiles, not an error.
        if (!Directory.Exists(_folder))
            return [];
        var found = new List<(string Serial, T Profile)>();
        // Ordered by full path, which in one folder is serial order, ordinal rather than numeric.
        foreach (var path in Directory.GetFiles(_folder, "*.json").Order())
            try
            {
                found.Add((Path.GetFileNameWithoutExtension(path), OneJsonFile.Read<T>(path, format)));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Not a profile of this format: skipped, not a reason for no list.
            }
        return found;
    }

    /// <summary>Makes the folder, and lets every account of the machine have the profiles in it.</summary>
    /// <remarks>
    /// The processes the profiles are read by may run under other accounts, and what
    /// is made here would otherwise be only the creating account's.
    /// </remarks>
    void Prepare()
    {
        // An existing folder keeps whatever access it has: the rule is added only to a folder made
        // here.
        if (Directory.Exists(_folder))
            return;
        var folder = Directory.CreateDirectory(_folder);
        // What the OS would have of a folder every account writes in; windows only.
        if (OperatingSystem.IsWindows())
        {
            // Modify for the built-in users group, inherited by files and subfolders, so profiles
            // written later by any account are writable by the others.
            var acl = folder.GetAccessControl();
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            folder.SetAccessControl(acl);
        }
    }
}
