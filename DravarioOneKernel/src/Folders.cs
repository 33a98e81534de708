#nullable enable
namespace Dravario.One.Kernel;

/// <summary>Folders: made when something is about to be written in them, never anywhere the application had without being asked.</summary>
public static class Folders
{
    /// <summary>
    /// Makes the whole portion of the path that is not there yet; made already, the
    /// call costs a check (the ancestors are the same ones).
    /// </summary>
    /// <remarks>
    /// Climbing from the target itself, and up to the first that is there at all:
    /// where a path that does not even reach a root would end making a relative one.
    /// </remarks>
    /// <exception cref="IOException">A piece of the path, itself included, is a file.</exception>
    public static void Make(string folder)
    {
        // CreateDirectory makes every layer the path has at once; the piece that is a
        // file is found first, so a folder-only path is the check an ancestors climb is.
        for (var climb = Path.GetFullPath(folder); climb is not null && !Directory.Exists(climb); climb = Path.GetDirectoryName(climb))
            if (File.Exists(climb))
                throw new IOException(climb + " is a file, not a folder");
        // Creates from the original, possibly relative, path; the climb above only checks that no
        // piece of it is a file.
        Directory.CreateDirectory(folder);
    }
}
