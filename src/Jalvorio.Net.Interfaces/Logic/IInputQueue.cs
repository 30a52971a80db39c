namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// The queue of received telegrams, from the portal to the logic worker.
/// </summary>
public interface IInputQueue<T>
{
    int Count { get; }

    /// <summary>
    /// After this, Dequeue returns default, which ends the logic worker.
    /// </summary>
    void CloseQueue();

    /// <summary>
    /// Waits for the next item; default once the queue is closed.
    /// </summary>
    T? Dequeue();

    void Enqueue(T data);
}
