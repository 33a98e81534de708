using System.Threading;
using System.Threading.Tasks;

namespace Dravario.Gauss;

/// <summary>
/// Running a batch of independent items with one workspace per worker, the items the token stops short of
/// handed to a skip callback; off the calling thread, with progress polled while it runs.
/// </summary>
internal sealed class BatchRun(CancellationToken ct)
{
    /// <summary>Whether cancellation has been asked for.</summary>
    public bool CancelRequested => ct.IsCancellationRequested;

    /// <summary>
    /// Runs <paramref name="body"/> for every item, at most <paramref name="maxParallelism"/> at once (0 for no
    /// limit), or <paramref name="skipped"/> for the items reached after cancellation.
    /// </summary>
    public void Run<TW>(int count, int maxParallelism, Func<TW> workspace, Action<int, TW> body, Action<int> skipped)
    {
        if (maxParallelism == 1)
        {
            var w = workspace();
            for (int i = 0; i < count; i++)
            {
                if (ct.IsCancellationRequested) skipped(i);
                else body(i, w);
            }
            return;
        }
        var options = new ParallelOptions { MaxDegreeOfParallelism = maxParallelism > 0 ? maxParallelism : -1 };
        Parallel.For(0, count, options, workspace, (i, _, w) =>
        {
            if (ct.IsCancellationRequested) skipped(i);
            else body(i, w);
            return w;
        }, _ => { });
    }

    /// <summary><paramref name="run"/> off the calling thread.</summary>
    public Task<T> ExecuteAsync<T>(Func<T> run, IProgress<int>? progress) => Task.Run(run);

    /// <summary><paramref name="run"/> off the calling thread, <paramref name="poll"/> reported every tenth of a second meanwhile.</summary>
    public static async Task<T> Watch<T>(Func<T> run, IProgress<long>? progress, Func<long> poll)
    {
        var task = Task.Run(run);
        if (progress is not null)
            while (!task.IsCompleted)
            {
                await Task.WhenAny(task, Task.Delay(100)).ConfigureAwait(false);
                progress.Report(poll());
            }
        return await task.ConfigureAwait(false);
    }
}
