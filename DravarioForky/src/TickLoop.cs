using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Dravario.Forky;

/// <summary>
/// The core engine loop. One bot graph, looping forever, reacting to injected inputs.
/// Runtime mutations never act on a tick already in progress unless they are explicitly
/// <see cref="Transaction.Interrupt"/>s.
/// </summary>
/// <remarks>
/// <para>
/// Off-loop mutations are queued in an in-order mailbox and applied only between ticks —
/// inside the tick lock, so a tick always starts from a consistent state. A tick that is
/// already running is cancelled cooperatively only when a committed transaction carries the
/// interrupt flag.
/// </para>
/// </remarks>
public sealed class TickLoop
{
    /// <summary>
    /// Zero is accepted, so zero is a legal value here; what it means is up to
    /// ExecutableGraph.ExecuteAsync.
    /// </summary>
    private readonly int _maxParallelism;
    /// <summary>
    /// Null whenever no tick is running, so an interrupt that arrives between ticks cancels nothing
    /// and is picked up by the next drain.
    /// </summary>
    private CancellationTokenSource? _currentTick; // guarded by _tickLock
    private int _running;                          // 0/1 guard for RunAsync

    private readonly ConcurrentQueue<Transaction> _mailbox = new();
    /// <summary>
    /// Capacity one with DropWrite means any number of commits while the loop is busy fold into a
    /// single pending wakeup, and a writer never blocks.
    /// </summary>
    private readonly Channel<byte> _wake = Channel.CreateBounded<byte>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
        });
    /// <summary>
    /// Serialises the mailbox drain and the publishing of _currentTick against interrupt commits.
    /// </summary>
    private readonly object _tickLock = new();

    /// <summary>
    /// Creates a loop around <paramref name="graph"/>. The loop reads the
    /// <see cref="Graph"/> variable at the top of every tick: replacing its value swaps the bot
    /// graph on the next tick.
    /// </summary>
    /// <param name="maxParallelism">
    /// Passed to <see cref="ExecutableGraph.ExecuteAsync"/> on every tick.
    /// </param>
    public TickLoop(ExecutableGraph graph, int maxParallelism = 0)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentOutOfRangeException.ThrowIfNegative(maxParallelism);

        Graph = new Var<ExecutableGraph>(graph);
        _maxParallelism = maxParallelism;
    }

    /// <summary>
    /// The bot graph as a swappable <see cref="Var{T}"/>. Each tick reads its value once at
    /// the top, so a replacement takes effect on the next tick.
    /// </summary>
    public Var<ExecutableGraph> Graph { get; }

    /// <summary>
    /// Raised at the top of each tick, before any bot runs.
    /// Handlers run on the tick-loop thread: keep them quick and don't touch UI directly —
    /// use <see cref="UiBridge"/> to marshal.
    /// </summary>
    public event Action? TickStarted;

    /// <summary>
    /// Raised as the graph reports each bot of a tick finished, on the thread it reports from.
    /// Marshal to the UI thread via <see cref="UiBridge"/> rather than touching UI directly.
    /// </summary>
    public event Action<Bot, BotStatus>? BotCompleted;

    /// <summary>
    /// Raised with the report of each tick that completes; interrupted ticks raise nothing.
    /// </summary>
    public event Action<ExecutionReport>? TickCompleted;

    /// <summary>
    /// Builds a transaction, hands it to <paramref name="build"/> to populate, and
    /// <see cref="Transaction.Commit"/>s it. Callable from any thread; the build callback runs
    /// on the caller's thread and must only stage writes.
    /// </summary>
    public void Commit(Action<Transaction> build)
    {
        // A transaction is bound to this loop, so it can only be built through Commit here or by
        // internal code.
        var tx = new Transaction(this);
        // If build throws, nothing is enqueued and the staged writes are dropped.
        build(tx);
        tx.Commit();
    }

    /// <summary>
    /// Queues a committed transaction into the mailbox and, for interrupts, cancels the
    /// running tick under the tick lock. Called by <see cref="Transaction.Commit"/>; applying
    /// happens at the top of the next tick.
    /// </summary>
    internal void Enqueue(Transaction tx, bool interrupt)
    {
        // A plain commit needs no lock: the queue is concurrent, and it is either drained before
        // the next tick or waits for the one after.
        if (interrupt)
        {
            // Under the tick lock, so the cancellation targets the tick that will miss
            // this transaction.
            lock (_tickLock)
            {
                // Enqueue happens before Cancel, so the cancelled tick's re-run is guaranteed to
                // find this transaction in the mailbox.
                _mailbox.Enqueue(tx);
                _currentTick?.Cancel();
            }
        }
        else
        {
            _mailbox.Enqueue(tx);
        }

        _wake.Writer.TryWrite(0); // wake an idle loop; no-op if a wakeup is already pending
    }

    /// <summary>
    /// The loop itself: apply pending mutations, run a tick, wait for the next wakeup, repeat.
    /// </summary>
    /// <remarks>
    /// <para>
    /// At most one loop runs per <see cref="TickLoop"/> instance; a second concurrent call
    /// fails with <see cref="InvalidOperationException"/>.
    /// </para>
    /// <para>
    /// Cancellation points:
    /// <list type="bullet">
    /// <item><description>Cancelling <paramref name="cancellationToken"/> stops the loop; the
    /// running tick is cancelled through the same token.</description></item>
    /// <item><description>A mutation committed with <see cref="Transaction.Interrupt"/> cancels
    /// the running tick and re-runs immediately with the mutation applied. The
    /// <see cref="TickCompleted"/> event fires only for ticks that complete, so an interrupted
    /// tick reports nothing; the report of the re-run does.</description></item>
    /// <item><description>The re-run is not debounced — a writer spinning interrupts can
    /// hot-loop the engine. Use <c>Transaction.Interrupt</c> sparingly.</description></item>
    /// </list>
    /// </para>
    /// </remarks>
    /// <exception cref="InvalidOperationException">Another loop is already running.</exception>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // Exchange makes the check-and-claim one atomic step, so two racing callers cannot both
        // pass.
        if (Interlocked.Exchange(ref _running, 1) != 0)
            throw new InvalidOperationException("tick loop is already running");
        try
        {
            while (true)
            {
                // Checked before draining, so a stop request does not apply pending transactions.
                cancellationToken.ThrowIfCancellationRequested();

                ExecutableGraph graph;
                CancellationTokenSource tick;
                // Draining, reading the graph and publishing the new token form one atomic step
                // against interrupts. An interrupt either lands before the drain and is applied,
                // or lands after and cancels this tick.
                lock (_tickLock)
                {
                    while (_mailbox.TryDequeue(out var tx)) tx.Apply();
                    // The graph is read once per tick, so a swap made by a transaction in this
                    // drain takes effect in this same tick.
                    graph = Graph.Value ??
                        throw new InvalidOperationException("the Graph var must hold an ExecutableGraph");
                    // Linked to the caller's token, so stopping the loop also cancels the tick in
                    // flight.
                    _currentTick = tick = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                }

                TickStarted?.Invoke();
                ExecutionReport report;
                // TickStarted runs outside the try, so an exception thrown by a handler escapes
                // RunAsync rather than being treated as an interrupt.
                try
                {
                    report = await graph.ExecuteAsync(tick.Token,
                        (bot, status) => BotCompleted?.Invoke(bot, status), _maxParallelism);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Tick interrupted cooperatively — the mutation that cancelled it is
                    // already in the mailbox. Drain it and re-run.
                    continue;
                }
                finally
                {
                    // Cleared under the lock before disposal, so Enqueue never cancels a disposed
                    // source.
                    lock (_tickLock) _currentTick = null;
                    tick.Dispose();
                }

                // Any wakeup written during the tick is still pending, so the read below returns
                // at once and transactions committed mid-tick run without delay.
                TickCompleted?.Invoke(report);

                await _wake.Reader.ReadAsync(cancellationToken);
            }
        }
        finally
        {
            // Released on every exit path, including a thrown error, so RunAsync can be called
            // again.
            Volatile.Write(ref _running, 0);
        }
    }
}
