namespace Dravario.Runtime.Collections;

/// <summary>
/// Implementation of the queue, which encapsulates segments of an array.
/// Each segment has n-capacity elements.
/// </summary>
public interface IQueue<T>
    : System.Collections.Generic.IEnumerable<T>
{
    /// <summary>
    /// Gets the capacity of the queue.
    /// </summary>
    int Capacity { get; }

    /// <summary>
    /// Gets the count inside the queue.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Gets the head end of the queue.
    /// </summary>
    T Head { get; }

    /// <summary>
    /// Gets the tail end of the queue.
    /// </summary>
    T Tail { get; }

    /// <summary>
    /// Dequeue from the head end of the queue.
    /// </summary>
    T Dequeue();

    /// <summary>
    /// Enqueue to the tail end of the queue.
    /// </summary>
    void Enqueue(T value);

    /// <summary>
    /// Clear the queue.
    /// </summary>
    void Clear();
}
