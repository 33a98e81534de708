using System;
using System.Collections.Generic;

namespace Dravario.Forky;

/// <summary>
/// A typed output port. (Value, Version) is published atomically as a single
/// immutable snapshot swapped via a volatile reference — readers on other threads
/// can't observe a torn (or falsely stale) pair. Writes during RunBot stage into
/// a separate field and become visible only after the run completes (atomic with
/// respect to downstream reads).
/// </summary>
public sealed class Output<T> : IReadOnlyVar<T>, IOutputPort, IStagedOutput
{
    private readonly Bot _owner;
    private readonly IEqualityComparer<T> _comparer;

    private sealed record Snap(T Value, ulong Version);
    private volatile Snap _snap;

    private bool _hasStaged;
    private T? _staged;

    internal Output(Bot owner, string name, IEqualityComparer<T>? comparer)
    {
        _owner = owner;
        Name = name;
        _comparer = comparer ?? EqualityComparer<T>.Default;
        // Every output starts with a fresh version and a default value, so a new binding counts as
        // a change.
        _snap = new Snap(default!, VersionClock.Next());
    }

    public string Name { get; }
    public T Value => _snap.Value;
    public ulong Version => _snap.Version;
    public Bot Owner => _owner;

    /// <summary>Stage a write. Only valid from inside this output's owner's RunBot.</summary>
    public void Set(T value)
    {
        // Any thread can write while the owner's run flag is set; the check only rejects writes
        // outside that span.
        if (!_owner.IsRunning)
            throw new InvalidOperationException($"{_owner.Name}.{Name}: outputs may only be written from RunBot");
        // Several writes in one run keep only the last.
        _staged = value;
        _hasStaged = true;
    }

    void IStagedOutput.CommitStaged()
    {
        if (!_hasStaged) return;
        var v = _staged!;
        _staged = default;
        _hasStaged = false;

        // An equal value keeps the old version, so downstream bots are not made stale; a custom
        // comparer decides what counts as equal.
        if (_comparer.Equals(_snap.Value, v)) return; // suppress version bump
        // Value and Version swap together as one reference, so a reader never sees a new value
        // with an old version.
        _snap = new Snap(v, VersionClock.Next());
    }

    void IStagedOutput.DiscardStaged()
    {
        _staged = default;
        _hasStaged = false;
    }
}
