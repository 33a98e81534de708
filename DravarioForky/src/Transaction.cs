namespace Dravario.Forky;

/// <summary>
/// A batch of var writes committed together, applied at the next tick boundary.
/// Obtained from <see cref="TickLoop.Commit"/>.
/// </summary>
/// <remarks>
/// <para>
/// Stage writes with <see cref="Set{T}"/>, <see cref="Update{T}"/> or <see cref="Touch{T}"/>,
/// then call <see cref="Commit"/>. A transaction is single-use; staging or committing after
/// a commit throws <see cref="InvalidOperationException"/>.
/// </para>
/// <para>
/// Writes apply <b>on the tick-loop thread</b> when the mailbox drains at the top of a tick.
/// <see cref="Interrupt"/> set to <see langword="true"/> makes the commit cancel the running
/// tick immediately and re-run right away — use it for changes that must preempt the loop
/// rather than wait for the next boundary.
/// </para>
/// </remarks>
public sealed class Transaction
{
    private readonly TickLoop _loop;
    /// <summary>
    /// Not synchronised; a transaction is meant to be built and committed by one thread.
    /// </summary>
    private bool _committed;
    /// <summary>
    /// Replayed in staging order, so a later write to the same var wins within the batch.
    /// </summary>
    private readonly List<Action> _writes = new();

    internal Transaction(TickLoop loop)
    {
        _loop = loop;
    }

    /// <summary>
    /// When <see langword="true"/>, committing cancels the running tick and re-runs
    /// immediately, applying the batch — see <see cref="TickLoop.RunAsync"/>.
    /// </summary>
    public bool Interrupt { get; set; }

    /// <summary>
    /// Stages <paramref name="target"/> receiving <paramref name="value"/> on apply.
    /// </summary>
    public Transaction Set<T>(Var<T> target, T value)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfCommitted();
        // The value is captured now, while the write itself happens at apply time.
        _writes.Add(() => target.Set(value));
        return this;
    }

    /// <summary>
    /// Stages a read-modify-write: <paramref name="update"/> runs <b>on the apply thread</b>
    /// with <paramref name="target"/>'s value at the moment of apply (an intervening write
    /// from another thread or an earlier commit is not lost to it).
    /// </summary>
    public Transaction Update<T>(Var<T> target, Func<T, T> update)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(update);
        ThrowIfCommitted();
        // The value is read when the batch is applied, not when it is staged. Two queued Updates
        // that each add 1 yield +2.
        _writes.Add(() => target.Set(update(target.Value)));
        return this;
    }

    /// <summary>
    /// Stages a version bump for <paramref name="target"/> without changing its value.
    /// See <see cref="Var{T}.Touch"/>.
    /// </summary>
    public Transaction Touch<T>(Var<T> target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ThrowIfCommitted();
        // A method-group delegate bound to this target instance.
        _writes.Add(target.Touch);
        return this;
    }

    /// <summary>
    /// Freezes the batch and queues it for the next tick boundary.
    /// </summary>
    public void Commit()
    {
        ThrowIfCommitted();
        // Set before enqueuing, so no further staging can reach a batch the loop may already be
        // applying.
        _committed = true;
        _loop.Enqueue(this, Interrupt);
    }

    internal void Apply()
    {
        // Runs on the loop thread under the tick lock. A write that throws stops the rest of this
        // batch and escapes RunAsync.
        foreach (var write in _writes) write();
    }

    private void ThrowIfCommitted()
    {
        if (_committed)
            throw new InvalidOperationException("transaction is already committed");
    }
}
