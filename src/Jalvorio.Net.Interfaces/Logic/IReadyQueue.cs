namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// The queue of READY telegrams, from the portal to the logic worker.
/// </summary>
public interface IReadyQueue<T>
{
    int Count { get; }

    /// <summary>
    /// MilanixLogic calls this only when Count is above zero.
    /// </summary>
    T? Dequeue();

    void Enqueue(T data);
}
