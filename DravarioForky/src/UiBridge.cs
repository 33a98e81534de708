namespace Dravario.Forky;

/// <summary>
/// The read-only UI seam for a <see cref="TickLoop"/>: thread marshalling, coalescing and
/// disposable watch registrations. UI frameworks wrap this rather than reimplementing it.
/// </summary>
/// <remarks>
/// <para>
/// Events fire on the tick-loop thread; the <c>post</c> callback given at construction must
/// marshal to the thread that owns the UI (Avalonia <c>Dispatcher.UIThread.Post</c>,
/// WPF/MAUI <c>Dispatcher.Invoke</c>).
/// </para>
/// <para>
/// <b>Coalescing.</b> At most one render pass at a time is queued on the UI thread; further
/// events while one is pending are absorbed by it. Each pass re-reads <i>all</i> registered
/// watches, so a burst of updates collapses into one repaint showing the latest state. A var
/// watch repaints only when its var's version differs from what it last showed.
/// </para>
/// <para>
/// Watchers run on the <b>UI thread</b>.
/// </para>
/// </remarks>
public sealed class UiBridge : IDisposable
{
    private readonly TickLoop _loop;
    private readonly Action<Action> _post;
    private ExecutionReport? _latestReport;
    /// <summary>
    /// Exchange to 1 lets exactly one caller post; the UI-thread pass resets it to 0.
    /// </summary>
    private int _renderQueued;   // Interlocked 0/1: at most one render pass in flight via _post
    /// <summary>
    /// Volatile because it is written on the tick-loop thread and read on the UI thread.
    /// </summary>
    private volatile bool _busy;
    /// <summary>
    /// Checked by queued passes too, so work posted before Dispose does nothing.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Every access goes through _gate, because subscribing and disposing may happen on any thread
    /// while a pass snapshots the list.
    /// </summary>
    private readonly List<IWatcher> _watchers = new();
    private readonly object _gate = new();

    /// <summary>
    /// Binds the bridge to <paramref name="loop"/>, marshalling render passes through
    /// <paramref name="post"/>.
    /// </summary>
    /// <param name="post">
    /// Must invoke its argument on the thread that owns the UI — for Avalonia,
    /// <c>Dispatcher.UIThread.Post</c>. Called from the thread that raised the event.
    /// </param>
    public UiBridge(TickLoop loop, Action<Action> post)
    {
        ArgumentNullException.ThrowIfNull(loop);
        ArgumentNullException.ThrowIfNull(post);
        _loop = loop;
        _post = post;
        _loop.TickStarted += OnTickStarted;
        _loop.BotCompleted += OnBotCompleted;
        _loop.TickCompleted += OnTickCompleted;
    }

    /// <summary>
    /// Watches <paramref name="source"/>: <paramref name="onChanged"/> fires on the UI thread
    /// whenever its <see cref="IReadOnlyVar{T}.Version"/> differs from what was last
    /// delivered. Delivers the current value on the next render pass. Dispose the returned
    /// registration to stop.
    /// </summary>
    public IDisposable Watch<T>(IReadOnlyVar<T> source, Action<T> onChanged)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(onChanged);
        var watcher = new VarWatcher<T>(source, onChanged);
        // Lock taken before Invalidate, so the pass that gets queued is sure to see this watcher.
        lock (_gate) _watchers.Add(watcher);
        // Queue a pass so the new watcher receives the current state.
        Invalidate();
        return new Subscription(this, watcher);
    }

    /// <summary>
    /// Watches the engine's latest <see cref="ExecutionReport"/> — e.g. for a status line;
    /// the same report is never delivered twice. Dispose to stop.
    /// </summary>
    public IDisposable WatchTicks(Action<ExecutionReport> onTick)
    {
        ArgumentNullException.ThrowIfNull(onTick);
        var watcher = new TickWatcher(this, onTick);
        lock (_gate) _watchers.Add(watcher);
        // Queue a pass so the new watcher receives the current state.
        Invalidate();
        return new Subscription(this, watcher);
    }

    /// <summary>
    /// Fires <paramref name="onChanged"/> on the UI thread whenever the running state
    /// flips — a tick in progress vs. idle. Used for a busy spinner. Dispose to stop.
    /// </summary>
    public IDisposable WatchBusy(Action<bool> onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        var watcher = new BusyWatcher(this, onChanged);
        lock (_gate) _watchers.Add(watcher);
        // Queue a pass so the new watcher receives the current state.
        Invalidate();
        return new Subscription(this, watcher);
    }

    /// <summary>
    /// Detaches from the tick loop and drops all watches; render passes already queued
    /// do nothing.
    /// </summary>
    public void Dispose()
    {
        // Set first, so events raised during unsubscribing queue no new passes.
        _disposed = true;
        _loop.TickStarted -= OnTickStarted;
        _loop.BotCompleted -= OnBotCompleted;
        _loop.TickCompleted -= OnTickCompleted;
        lock (_gate) _watchers.Clear();
    }

    // Tick-loop thread: mark busy, then coalesce.
    private void OnTickStarted()
    {
        _busy = true;
        Invalidate();
    }

    // A finished bot may have changed watched vars: queue a pass.
    private void OnBotCompleted(Bot bot, BotStatus status) => Invalidate();

    // Tick-loop thread: a report is published and the running state flips to idle.
    private void OnTickCompleted(ExecutionReport report)
    {
        // The report is published before _busy is cleared and before the pass is queued, so a pass
        // that sees idle also sees the matching report.
        Volatile.Write(ref _latestReport, report);
        _busy = false;
        Invalidate();
    }

    // Any thread: queue at most one render pass on the UI thread; absorb events that
    // arrive while one is queued.
    private void Invalidate()
    {
        if (_disposed) return;
        // While a pass is pending, this call is absorbed; that pass reads the latest state anyway.
        if (Interlocked.Exchange(ref _renderQueued, 1) != 0) return;
        _post(RenderPass);
    }

    // UI thread. Reset the flag BEFORE reading state so an event racing in during the
    // pass queues a fresh one instead of being swallowed.
    private void RenderPass()
    {
        // If the flag were reset after the watchers were read, an event arriving mid-pass would
        // see it still set and be lost until some later event.
        Interlocked.Exchange(ref _renderQueued, 0);
        if (_disposed) return;
        IWatcher[] snapshot;
        // Copied under the lock so that callbacks, which may subscribe or dispose, can run outside
        // it without changing the list being iterated.
        lock (_gate) snapshot = _watchers.ToArray();
        foreach (var w in snapshot) w.RenderIfChanged();
    }

    private interface IWatcher
    {
        void RenderIfChanged();
    }

    private sealed class VarWatcher<T> : IWatcher
    {
        private readonly IReadOnlyVar<T> _source;
        private readonly Action<T> _onChanged;
        /// <summary>
        /// Starts at 0 while clock versions start at 1, so the first pass always delivers.
        /// </summary>
        private ulong _rendered;

        public VarWatcher(IReadOnlyVar<T> source, Action<T> onChanged)
        {
            _source = source;
            _onChanged = onChanged;
        }

        public void RenderIfChanged()
        {
            var version = _source.Version;
            // Versions come from a process-wide clock and never repeat, so equality alone shows
            // whether anything changed.
            if (version == _rendered) return;
            _rendered = version;
            _onChanged(_source.Value);
        }
    }

    private sealed class TickWatcher : IWatcher
    {
        private readonly UiBridge _bridge;
        private readonly Action<ExecutionReport> _onTick;
        private ExecutionReport? _delivered;

        public TickWatcher(UiBridge bridge, Action<ExecutionReport> onTick)
        {
            _bridge = bridge;
            _onTick = onTick;
        }

        public void RenderIfChanged()
        {
            var report = Volatile.Read(ref _bridge._latestReport);
            // Compared by reference: two distinct reports with equal content are still both
            // delivered.
            if (report is null || ReferenceEquals(report, _delivered)) return;
            _delivered = report;
            _onTick(report);
        }
    }

    private sealed class BusyWatcher : IWatcher
    {
        private readonly UiBridge _bridge;
        private readonly Action<bool> _onChanged;
        /// <summary>
        /// Null until the first pass, so the first state, even false, is always delivered.
        /// </summary>
        private bool? _delivered;

        public BusyWatcher(UiBridge bridge, Action<bool> onChanged)
        {
            _bridge = bridge;
            _onChanged = onChanged;
        }

        public void RenderIfChanged()
        {
            var busy = _bridge._busy;
            if (busy == _delivered) return;
            _delivered = busy;
            _onChanged(busy);
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly UiBridge _bridge;
        private readonly IWatcher _watcher;

        public Subscription(UiBridge bridge, IWatcher watcher)
        {
            _bridge = bridge;
            _watcher = watcher;
        }

        public void Dispose()
        {
            // Removing twice is harmless, so disposing a subscription more than once is allowed.
            lock (_bridge._gate) _bridge._watchers.Remove(_watcher);
        }
    }
}
