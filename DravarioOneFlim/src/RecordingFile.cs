using System.IO;

namespace Dravario.One.Flim;


/// <summary>Keeps one recording open at a time, opening another only when a different
/// file is asked for</summary>
public sealed class RecordingFile : IDisposable {
    readonly Lock _gate = new();
    Recording? _open;
    bool _disposed;


    /// <summary>the file open - the one already open if it is the same path and identity
    /// as what was asked for, else any other closed and the new one opened and
    /// checked</summary>
    public Recording Open(RecordingReference reference) {
        using Lock.Scope held = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Reuse needs the path and the UUID both to match, so a replaced file under the same path
        // is reopened.
        if (_open is Recording open && open.Path == reference.Path && open.FileGuid == reference.FileGuid)
            return open;
        // The old reader is disposed before the new one opens, so at most one file stays open.
        Close();
        return _open = Checked(reference);
    }


    /// <summary>the file under the path the reference names, opened and checked to carry
    /// the reference's identity, left open for its caller</summary>
    internal static Recording Checked(RecordingReference reference) {
        if (!File.Exists(reference.Path))
            throw new FileNotFoundException(reference.Path + " is missing", reference.Path);
        Recording result = Recording.Open(reference.Path);
        // A null on both sides matches, so a file without a UUID passes only for a reference
        // without one.
        if (result.FileGuid != reference.FileGuid) {
            // The recording is closed before throwing, since no caller receives it.
            result.Close();
            throw new InvalidDataException(reference.Path + " is another recording, " + Named(result.FileGuid) + ", where this analysis reads one " + Named(reference.FileGuid));
        }
        return result;


        static string Named(Guid? guid) => guid?.ToString() ?? "with no UUID";
    }


    public void Dispose() {
        using Lock.Scope held = _gate.EnterScope();
        // The flag is set under the lock, so an Open that is waiting will throw rather than reopen
        // after disposal.
        _disposed = true;
        Close();
    }


    void Close() {
        _open?.Close();
        _open = null;
    }
}
