#nullable enable
namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the notices the suite's internals said about themselves, of what in
/// itself went wrong, and was recovered from: a file that would not read back at the
/// start of a run, where the actual good thing is going on anyway.
/// </summary>
/// <remarks>
/// Kept here for as long as the run is, for whoever is asking afterwards.
/// </remarks>
public sealed class Notices
{
    readonly Lock _gate = new();
    readonly List<string> _said = [];

    /// <summary>What has been said, in order.</summary>
    public IReadOnlyList<string> Said
    {
        // Returns a copy taken under the lock, so a caller can enumerate while others keep saying.
        get { using (_gate.EnterScope()) return [.. _said]; }
    }

    /// <summary>Said, once: kept for whoever asks.</summary>
    public void Say(string notice)
    {
        // Blank notices are refused rather than kept, so every entry has something to read.
        ArgumentException.ThrowIfNullOrWhiteSpace(notice);
        // Duplicates are kept: the same notice said twice appears twice, in order.
        using (_gate.EnterScope()) _said.Add(notice);
    }
}
