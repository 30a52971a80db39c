/*
 * A generic queue with a Count and a CloseQueue call alongside Enqueue and Dequeue.
 */
namespace Jalvorio.Net.Interfaces.Logic;

public interface IQueue<T>
{
  int Count { get; }

  void CloseQueue();

  T Dequeue();

  void Enqueue(T data);
}
