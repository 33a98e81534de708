namespace Dravario.Forky;

/// <summary>
/// Read access to a <see cref="Var{T}"/>: current value plus a monotonic version that
/// changes on every effective write, so consumers can skip work when nothing changed.
/// </summary>
/// <remarks>
/// Both members read a single immutable snapshot and are safe to call from any thread.
/// The generic interface is covariant in <c>T</c>: an <c>IReadOnlyVar&lt;string&gt;</c> is an
/// <c>IReadOnlyVar&lt;object&gt;</c>.
/// </remarks>
public interface IReadOnlyVar<out T>
{
    /// <summary>The value the most recent write left in place.</summary>
    T Value { get; }

    /// <summary>
    /// Monotonic per-write version stamp. Drawn from a process-wide clock, so versions
    /// compare correctly across different <see cref="Var{T}"/> instances: "is this the
    /// value I already saw?" is <c>i.Version == _seen</c>, no matter how many vars exist.
    /// </summary>
    ulong Version { get; }
}

/// <summary>
/// A thread-safe variable and the unit of data flow in the engine.
/// </summary>
/// <remarks>
/// <para>
/// <b>Version semantics.</b> <see cref="Set"/> advances <see cref="Version"/> only when the
/// new value differs (by the var's <see cref="IEqualityComparer{T}"/>); an equal write leaves
/// value and version untouched. Use <see cref="Touch"/> to advance the version without
/// changing the value.
/// </para>
/// </remarks>
public sealed class Var<T> : IReadOnlyVar<T>
{
    private readonly IEqualityComparer<T> _comparer;
    /// <summary>
    /// Reads and writes replace the whole record, so value and version can never be seen mixed from
    /// two writes.
    /// </summary>
    private volatile Snap _snap;

    /// <summary>
    /// Creates a variable holding <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Initial value; its version is drawn from the process-wide clock.</param>
    /// <param name="comparer">Override for write change detection; defaults to the type's.</param>
    public Var(T value = default!, IEqualityComparer<T>? comparer = null)
    {
        _comparer = comparer ?? EqualityComparer<T>.Default;
        _snap = new Snap(value, VersionClock.Next());
    }

    /// <summary>
    /// Current value. Reads a non-blocking volatile snapshot: safe from any thread.
    /// </summary>
    public T Value => _snap.Value;

    /// <summary>
    /// Current version. Safe from any thread.
    /// </summary>
    public ulong Version => _snap.Version;

    /// <summary>
    /// Writes a new value, committing immediately (no tick boundary involved).
    /// </summary>
    /// <param name="value">Value to store if it differs from the current one by comparer.</param>
    /// <returns>
    /// <see langword="true"/> if the value changed: a new version was drawn and the current
    /// snapshot replaced. <see langword="false"/> otherwise — a no-op. Use <see cref="Touch"/>
    /// to advance the version despite an equal write.
    /// </returns>
    public bool Set(T value)
    {
        // Not atomic: two concurrent writers can each pass this check and both store, and the last
        // store wins.
        if (_comparer.Equals(_snap.Value, value)) return false;
        _snap = new Snap(value, VersionClock.Next());
        return true;
    }

    /// <summary>
    /// Bumps the version stamp without touching the value, forcing downstream change
    /// detection — e.g. to invalidate an in-memory model after a side effect.
    /// </summary>
    public void Touch()
    {
        var snap  = _snap;
        // Keeps the value and draws a fresh version; a concurrent Set racing here can be
        // overwritten.
        _snap = snap with { Version = VersionClock.Next() };
    }

    // Immutably paired so a concurrent reader sees a consistent (value, version) —
    // writers swap this atomically through the volatile field above.
    private sealed record Snap(T Value, ulong Version);
}

// The single, process-wide version clock.
internal static class VersionClock
{
    private static long _last;
    /// <summary>
    /// Increment starts from 0, so the first version is 1 and no Var ever carries version 0.
    /// </summary>
    public static ulong Next() => (ulong)Interlocked.Increment(ref _last);
}
