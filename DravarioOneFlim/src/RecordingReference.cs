using System.IO;

namespace Dravario.One.Flim;


/// <summary>How one analysis' input recording is identified - its path, the path
/// relative to a working folder if there is one, and its UUID if the file carries
/// one</summary>
public sealed record RecordingReference(string Path, string? Relative, Guid? FileGuid);
