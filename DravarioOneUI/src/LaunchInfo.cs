using System.Collections.Generic;
using System.IO;

namespace Dravario.One.UI;

// How a process was started: its arguments and the working directory at launch. Relative
// paths are resolved against that captured directory rather than the current one.
public sealed record LaunchInfo(IReadOnlyList<string> Args, string WorkingDirectory)
{
    /// <summary>
    /// An absolute path is only normalized. WorkingDirectory must itself be absolute or this
    /// throws.
    /// </summary>
    public string FullPath(string path) => Path.GetFullPath(path, WorkingDirectory);
}
