using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.Forky;

public sealed class ExecutableGraph
{
    private readonly Bot[] _bots;
    /// <summary>
    /// Indices are topological positions; every successor index is greater than its source index,
    /// which the sequential path relies on.
    /// </summary>
    private readonly int[][] _successors;
    private readonly int[] _predecessorCount;
    private readonly (Bot Upstream, Bot Downstream)[] _edges;
    private int _executing;

    internal ExecutableGraph(
        Bot[] bots, int[][] successors, int[] predecessorCount, (Bot, Bot)[] edges)
    {
        _bots = bots;
        _successors = successors;
        _predecessorCount = predecessorCount;
        _edges = edges;
    }

    public IReadOnlyList<Bot> Bots => _bots;
    public IReadOnlyList<(Bot Upstream, Bot Downstream)> Edges => _edges;

    /// <summary>
    /// Runs each stale bot once, upstream-first.
    /// </summary>
    /// <param name="cancellationToken">
    /// Stops scheduling new work and is forwarded to bodies. Running bodies still
    /// complete; don't-run propagation only covers <c>Failed</c> closures.
    /// </param>
    /// <param name="onBotCompleted">
    /// Called on the orchestrator thread after each bot's terminal status.
    /// A throwing callback doesn't stop execution; the tasks complete
    /// first, then all callback exceptions surface as <c>AggregateException</c>.
    /// </param>
    /// <param name="maxParallelism">
    /// Cap on concurrently running <c>RunBot</c> bodies. <c>0</c> = unbounded,
    /// <c>1</c> uses the sequential fast path, and negative throws.
    /// </param>
    public async Task<ExecutionReport> ExecuteAsync(
        CancellationToken cancellationToken = default,
        Action<Bot, BotStatus>? onBotCompleted = null,
        int maxParallelism = 0)
    {
        // Zero is allowed and means no cap; only negatives throw.
        ArgumentOutOfRangeException.ThrowIfNegative(maxParallelism);

        // Enforces "single Execute at a time on a given graph instance".
        if (Interlocked.Exchange(ref _executing, 1) != 0)
            throw new InvalidOperationException("graph is already executing");
        try
        {
        var runs = new BotRun[_bots.Length];
        // An empty graph returns at once, since there is no root to start the chain and allDone
        // would never complete.
        if (_bots.Length == 0)
            return new ExecutionReport(new Dictionary<Bot, BotRun>());

        // maxParallelism == 1 reduces to sequential execution. We special-case
        // that to a simple loop on the calling task; otherwise we use the
        // Task.Run machinery, capped by a semaphore when maxParallelism > 0.
        if (maxParallelism == 1)
            return await ExecuteSequential(runs, onBotCompleted, cancellationToken);

        // Null means unbounded; the semaphore is disposed only after allDone, so no late Release
        // hits a disposed instance.
        var semaphore = maxParallelism > 0 ? new SemaphoreSlim(maxParallelism) : null;
        try
        {
            // Dependency-driven execution: a bot runs once all its predecessors
            // have finished. The first successor that becomes ready continues on
            // the same chain; the rest go to the pool via Task.Run. Successors of
            // a failed or poisoned bot are marked poisoned and skipped. Each task
            // records its terminal BotRun and the final aggregation pass collects
            // status across bots.
            var remaining = (int[])_predecessorCount.Clone();
            var poisoned = new bool[_bots.Length];
            // Counts bots that have not yet recorded a terminal status; the one whose decrement
            // reaches zero completes allDone.
            var pending = _bots.Length;
            var allDone = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Callback exceptions are captured but never interrupt scheduling —
            // downstream bots would otherwise hang on their predecessor count.
            var callbackErrors = new ConcurrentQueue<Exception>();

            // Kick off roots. The first root runs on the calling task; the
            // rest go to the pool so we don't serialize startup behind the
            // first root's RunBot.
            var n = _predecessorCount.Length;
            var firstRoot = -1;
            for (var i = 0; i < n; i++)
            {
                if (_predecessorCount[i] != 0) continue;
                // A non-empty acyclic graph always has a root, so firstRoot is set here before
                // RunFrom is called.
                if (firstRoot < 0) firstRoot = i;
                else
                {
                    var offloaded = i;
                    _ = Task.Run(() => RunFrom(offloaded));
                }
            }

            async Task RunFrom(int i)
            {
                while (true)
                {
                    BotRun record;
                    // Once cancelled, every bot not yet started records NotRun but still
                    // decrements its successors' counters, so pending still reaches zero.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        record = new BotRun(BotStatus.NotRun);
                    }
                    else if (poisoned[i])
                    {
                        // The flag is set by a predecessor before its decrement, so it is visible
                        // by the time this bot's count reaches zero.
                        record = new BotRun(BotStatus.Poisoned);
                    }
                    else
                    {
                        try
                        {
                            if (semaphore is not null)
                                await semaphore.WaitAsync(cancellationToken);
                            RunResult outcome;
                            try
                            {
                                outcome = await _bots[i].RunAsync(cancellationToken);
                            }
                            finally
                            {
                                // Released in finally so a failing body never shrinks the pool of
                                // slots.
                                semaphore?.Release();
                            }
                            record = new BotRun(outcome == RunResult.Ran ? BotStatus.Ran : BotStatus.Skipped);
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            record = new BotRun(BotStatus.NotRun);
                        }
                        catch (Exception ex)
                        {
                            record = new BotRun(BotStatus.Failed, ex);
                        }
                    }

                    runs[i] = record;
                    if (onBotCompleted is not null)
                    {
                        // A throwing callback is only queued; scheduling of successors continues
                        // so no counter is left short.
                        try { onBotCompleted(_bots[i], record.Status); }
                        catch (Exception ex) { callbackErrors.Enqueue(ex); }
                    }

                    // Wake successors. Only the first synchronously-claimed successor runs
                    // on this thread; the rest are offloaded. This keeps a linear chain depth
                    // 1 on the stack regardless of length.
                    var poisonSuccessors = record.Status is BotStatus.Failed or BotStatus.Poisoned;
                    var firstStaged = -1;
                    foreach (var successor in _successors[i])
                    {
                        // Poison is written before the decrement, so the successor that reaches
                        // zero sees it even on another thread.
                        if (poisonSuccessors) poisoned[successor] = true;
                        // Each successor is claimed by exactly one predecessor: only the decrement
                        // that reaches zero starts it. A bot with two failing parents runs once,
                        // as Poisoned.
                        if (Interlocked.Decrement(ref remaining[successor]) == 0)
                        {
                            if (firstStaged < 0)
                            {
                                firstStaged = successor;
                            }
                            else
                            {
                                _ = Task.Run(() => RunFrom(successor));
                            }
                        }
                    }

                    // Decremented after successors are staged, so allDone cannot fire while a
                    // successor is still unscheduled.
                    if (Interlocked.Decrement(ref pending) == 0)
                        allDone.SetResult();

                    if (firstStaged < 0) return;
                    // Looping here instead of awaiting a new RunFrom keeps a long chain from
                    // nesting calls.
                    i = firstStaged;
                }
            }

            await RunFrom(firstRoot);
            await allDone.Task;

            // Cancellation wins over callback errors; the partial report is dropped in both cases.
            cancellationToken.ThrowIfCancellationRequested();
            if (!callbackErrors.IsEmpty)
                throw new AggregateException(
                    "onBotCompleted callback threw", callbackErrors);
            return Report(runs);
        }
        finally
        {
            semaphore?.Dispose();
        }
        }
        finally
        {
            Volatile.Write(ref _executing, 0);
        }
    }

    private async Task<ExecutionReport> ExecuteSequential(
        BotRun[] runs, Action<Bot, BotStatus>? onBotCompleted, CancellationToken cancellationToken)
    {
        // Same topological order and don't-run semantics as the parallel path,
        // but in a single task with no synchronization. Cancellation and
        // poison are checked before each bot.
        var poisoned = new bool[_bots.Length];
        List<Exception>? callbackErrors = null;
        for (var i = 0; i < _bots.Length; i++)
        {
            BotRun record;
            if (cancellationToken.IsCancellationRequested)
            {
                record = new BotRun(BotStatus.NotRun);
            }
            else if (poisoned[i])
            {
                record = new BotRun(BotStatus.Poisoned);
            }
            else
            {
                try
                {
                    var outcome = await _bots[i].RunAsync(cancellationToken);
                    record = new BotRun(outcome == RunResult.Ran ? BotStatus.Ran : BotStatus.Skipped);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    record = new BotRun(BotStatus.NotRun);
                }
                catch (Exception ex)
                {
                    record = new BotRun(BotStatus.Failed, ex);
                }
            }

            runs[i] = record;
            if (onBotCompleted is not null)
            {
                try { onBotCompleted(_bots[i], record.Status); }
                catch (Exception ex) { (callbackErrors ??= []).Add(ex); }
            }

            if (record.Status is BotStatus.Failed or BotStatus.Poisoned)
            {
                foreach (var successor in _successors[i])
                    poisoned[successor] = true;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (callbackErrors is not null)
            throw new AggregateException("onBotCompleted callback threw", callbackErrors);
        return Report(runs);
    }

    private ExecutionReport Report(BotRun[] runs)
    {
        var dict = new Dictionary<Bot, BotRun>(_bots.Length);
        for (var i = 0; i < _bots.Length; i++)
            dict[_bots[i]] = runs[i];
        return new ExecutionReport(dict);
    }
}

public sealed class ExecutionReport
{
    private readonly Dictionary<Bot, BotRun> _runs;

    internal ExecutionReport(Dictionary<Bot, BotRun> runs) => _runs = runs;

    public IReadOnlyDictionary<Bot, BotRun> Runs => _runs;

    public BotRun this[Bot bot] => _runs[bot];

    /// <summary>
    /// Any NotRun, Failed or Poisoned bot makes this false; an empty graph is a success.
    /// </summary>
    public bool Success => _runs.Values.All(r => r.Status is BotStatus.Ran or BotStatus.Skipped);

    public IEnumerable<(Bot Bot, Exception? Exception)> Failures =>
        _runs.Where(kv => kv.Value.Status == BotStatus.Failed)
             .Select(kv => (kv.Key, kv.Value.Exception));
}
