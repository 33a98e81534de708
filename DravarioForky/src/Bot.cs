using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dravario.Forky;

/// <summary>
/// Exception is set only for Failed; every other status leaves it null.
/// </summary>
public readonly record struct BotRun(BotStatus Status, System.Exception? Exception = null);

/// <summary>
/// A unit of work in a dataflow graph. A Bot owns its declared ports and exposes them
/// publicly; it never holds references to other bots. Wiring happens once when the
/// graph is composed (<see cref="GraphBuilder"/>), never inside <see cref="RunBot"/>.
/// </summary>
public abstract class Bot
{
    private readonly List<IInputPort> _inputs = [];
    private readonly List<IOutputPort> _outputs = [];

    // Versions of our inputs as seen at the end of the most recent successful run.
    private ulong[] _seenVersions = [];
    /// <summary>
    /// Without this flag a bot with no inputs would never be stale, because the version loop finds
    /// nothing to compare.
    /// </summary>
    private bool _ranOnce;

    // 0 → 1 for the duration of RunAsync. Interlocked.Exchange guards against
    // accidental concurrent runs of the same bot.
    private int _running;

    /// <summary>
    /// The index of each entry in _seenVersions matches the index of the same input in _inputs, so
    /// inputs must only be added during construction.
    /// </summary>
    protected Bot() { }

    protected abstract Task RunBot(CancellationToken cancellationToken);

    public virtual string Name => GetType().Name;

    public IReadOnlyList<IInputPort> Inputs => _inputs;
    public IReadOnlyList<IOutputPort> Outputs => _outputs;

    // Checked by Output.Set to reject writes from outside RunBot.
    internal bool IsRunning => Volatile.Read(ref _running) != 0;

    // Construction-time; called by subclasses to register their strongly typed I/O.
    protected Input<T> AddInput<T>(string name)
    {
        var input = new Input<T>(this, name);
        _inputs.Add(input);
        return input;
    }

    protected Output<T> AddOutput<T>(string name, IEqualityComparer<T>? comparer = null)
    {
        var output = new Output<T>(this, name, comparer);
        _outputs.Add(output);
        return output;
    }

    // The one public query. There is deliberately no Run/Skip/RunError/Complete
    // API and no event surface - a bot that wants to run, runs.
    public bool IsStale
    {
        get
        {
            ThrowIfUnbound();
            // Binding is checked before the first-run shortcut, so a never-run bot with an unbound
            // input throws instead of reporting stale.
            if (!_ranOnce) return true;
            for (var i = 0; i < _inputs.Count; i++)
                if (_inputs[i].Version != _seenVersions[i])
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Runs the bot once, if (and only if) it is stale. Commit order is load-bearing:
    /// run body → commit outputs → record seen versions → mark ran. Accessors never
    /// talk to the scheduler, so there is no reentrant re-enqueue problem to solve.
    /// </summary>
    public async Task<RunResult> RunAsync(CancellationToken cancellationToken = default)
    {
        // A second concurrent call throws rather than waits; the flag is cleared in finally even
        // when the body or a commit throws.
        if (Interlocked.Exchange(ref _running, 1) != 0)
            throw new InvalidOperationException($"{Name} is already running");
        try
        {
            if (!IsStale)
                return RunResult.Skipped;

            // Versions are captured before the body runs, so an input that changes mid-run differs
            // from the recorded value and the bot stays stale for the next pass.
            var seen = new ulong[_inputs.Count];
            for (var i = 0; i < _inputs.Count; i++)
                seen[i] = _inputs[i].Version;

            try
            {
                await RunBot(cancellationToken);
            }
            catch
            {
                // A failed run drops every staged write and leaves _seenVersions and _ranOnce
                // untouched, so the bot stays stale and retries next time.
                foreach (var output in _outputs)
                    ((IStagedOutput)output).DiscardStaged();
                throw;
            }

            // One boundary burst: all commits happen on the orchestrator thread, after
            // the await, before anything else runs. Changed Versions are fresh from
            // VersionClock, so dependents wake on the next IsStale poll.
            foreach (var output in _outputs)
                ((IStagedOutput)output).CommitStaged();
            // Recorded only after commits; if this came first, a throwing commit would leave the
            // bot marked up to date with outputs not published.
            _seenVersions = seen;
            _ranOnce = true;
            return RunResult.Ran;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private void ThrowIfUnbound()
    {
        List<string>? unbound = null;
        foreach (var p in _inputs) if (!p.IsBound) (unbound ??= []).Add(p.Name);
        if (unbound is not null)
            throw new UnboundInputException($"{Name}: unbound input(s): {string.Join(", ", unbound)}");
    }
}
