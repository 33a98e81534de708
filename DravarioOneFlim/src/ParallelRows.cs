using System.Collections.Concurrent;

namespace Dravario.One.Flim;

/// <summary>
/// Runs a row kernel over chunks of rows on the thread pool, cancellable between chunks; calls the row kernel once
/// over all rows when the frame is small enough that partitioning would only add overhead.
/// </summary>
internal static class ParallelRows
{
    /// <summary>
    /// Chunk is the rough number of pixels per parallel work item.
    /// </summary>
    const int Chunk = 65536;

    public static void For(int rows, int width, CancellationToken token, Action<int, int> range)
    {
        // When the frame is small enough that partitioning would only add overhead.
        if ((long)rows * width <= 262_144)
        {
            range(0, rows);
            return;
        }

        // Rows per chunk is 65,536 divided by the width, at least 1. For example, a width of 1,024
        // gives 64 rows; widths above 65,536 give one row per chunk. The width guard protects
        // against division by zero.
        int span = Math.Max(1, Chunk / Math.Max(1, width));
        // Cancellation is checked only between chunks; a running chunk finishes first. A cancelled
        // run throws OperationCanceledException.
        Parallel.ForEach(Partitioner.Create(0, rows, span), new ParallelOptions { CancellationToken = token },
            r => range(r.Item1, r.Item2));
    }
}
