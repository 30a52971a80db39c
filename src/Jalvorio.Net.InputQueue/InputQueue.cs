/*
 * A thread-safe FIFO queue whose Dequeue blocks until data arrives; after CloseQueue, enqueues are
 * dropped and Count and Dequeue report nothing.
 */
using System.Collections.Concurrent;

using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.InputQueue;

public class InputQueue<T> : IInputQueue<T>, IReadyQueue<T>
{
    private readonly BlockingCollection<T> m_BlockingCollection = [];

    #region IInputQueue<T> Members

    public int Count => m_BlockingCollection.IsAddingCompleted ? 0 : m_BlockingCollection.Count;

    public void CloseQueue()
    {
        lock (m_BlockingCollection)
            m_BlockingCollection.CompleteAdding();
    }

    public T? Dequeue()
    {
        // Blocks with no timeout until an item arrives; once the queue is closed it returns
        // default.
        return !m_BlockingCollection.IsAddingCompleted && m_BlockingCollection.TryTake(out T? data, Timeout.Infinite) ? data : default;
    }

    public void Enqueue(T data)
    {
        // Sharing this lock with CloseQueue stops CompleteAdding from slipping between the check
        // and Add, which would throw.
        lock (m_BlockingCollection)
        {
            if (!m_BlockingCollection.IsAddingCompleted)
            {
                m_BlockingCollection.Add(data);
            }
        }
    }

    #endregion IInputQueue<T> Members
}
