#nullable enable
using Dravario.Forky;

namespace Dravario.One.Kernel;

/// <summary>
/// What this is: the application's own engine loop, the one every app-wide value (settings,
/// recent files, the license, the open documents) is committed on. It runs from construction
/// until disposal; its graph is empty, a tick only applies what was committed.
/// </summary>
public sealed class AppKernel : IDisposable
{
    readonly CancellationTokenSource _stop = new();

    public AppKernel()
    {
        Loop = new TickLoop(new GraphBuilder().Build());
        _ = Task.Run(() => Loop.RunAsync(_stop.Token));
    }

    /// <summary>The loop; a watcher of any value committed on it is bridged from here.</summary>
    public TickLoop Loop { get; }

    /// <summary>Stops the loop; what is committed afterwards reaches no one.</summary>
    public void Dispose() => _stop.Cancel();
}
