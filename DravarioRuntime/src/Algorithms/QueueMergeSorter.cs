using Dravario.Runtime.Collections;

namespace Dravario.Runtime.Algorithms;

/// <summary>
/// Sorter which can be used to sort values from 2 sorted arrays.
/// The sorter doesn't support duplicate keys.
/// </summary>
public class QueueMergeSorter<T> where T : IComparable<T>
{
    private readonly IQueue<T> _queueA;
    private readonly IQueue<T> _queueB;
    private readonly IQueue<(T value, bool fromA)> _outputQueue;

    /// <summary>
    /// Create new instance of the sorter.
    /// </summary>
    /// <param name="queueA">Queue for values from the first sorted array.</param>
    /// <param name="queueB">Queue for values from the second sorted array.</param>
    /// <param name="outputQueue">Output queue where to put the merged and sorted values.</param>
    public QueueMergeSorter(
        IQueue<T> queueA,
        IQueue<T> queueB,
        IQueue<(T value, bool fromA)> outputQueue)
    {
        _queueA = queueA;
        _queueB = queueB;
        _outputQueue = outputQueue;
    }

    /// <summary>
    /// Enqueue a value from the first sorted array.
    /// </summary>
    public void EnqueueA(T item) => _queueA.Enqueue(item);

    /// <summary>
    /// Enqueue a value from the second sorted array.
    /// </summary>
    public void EnqueueB(T item) => _queueB.Enqueue(item);

    /// <summary>
    /// Sort accumulated values. Pushes the values and its origin (whether they
    /// came from the first or the second array) to the output queue.
    /// </summary>
    /// <param name="final">
    /// Indicates if the arrays of A and B values won't produce more points.
    /// If not, the sorter will leave at least 1 value in each queue which can
    /// be used to merge with values from the array in the next iteration.
    /// </param>
    /// <returns>Output queue.</returns>
    public IQueue<(T value, bool fromA)> Sort(bool final = false)
    {
        var queueA = _queueA;
        var queueB = _queueB;
        var outputQueue = _outputQueue;

        var sizeA = _queueA.Count;
        var sizeB = _queueB.Count;

        // If running not on the final chunk, we need to ensure that at least
        // one of the queues has enough elements to sort.
        if (!final)
        {
            // While not final, an empty queue means the next value from that side could still sort
            // first, so nothing is emitted.
            if (sizeA == 0 || sizeB == 0)
            {
                return outputQueue;
            }
        }

        // While not final, the last value of each queue is held back to merge with later input.
        var loopCount = !final ? 1 : 0;
        while (sizeA > loopCount && sizeB > loopCount)
        {
            // The comparison is strict, so on equal heads B is emitted first.
            if (queueA.Head.CompareTo(queueB.Head) < 0)
            {
                outputQueue.Enqueue((queueA.Dequeue(), true));
                sizeA--;
            }
            else
            {
                outputQueue.Enqueue((queueB.Dequeue(), false));
                sizeB--;
            }
        }

        if (final)
        {
            // After the loop at most one queue still holds values, and its remainder is appended
            // with its origin.
            var fromA = sizeA > 0;
            var queue = fromA ? queueA : queueB;
            while (queue.Count > 0)
            {
                outputQueue.Enqueue((queue.Dequeue(), fromA));
            }
        }

        return outputQueue;
    }

    /// <summary>
    /// Clear all queues.
    /// </summary>
    public void Clear()
    {
        _queueA.Clear();
        _queueB.Clear();
        _outputQueue.Clear();
    }
}
