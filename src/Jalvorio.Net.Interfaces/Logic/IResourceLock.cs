/*
 * Offers separate read and write waits plus a parameterless Done call.
 */
namespace Jalvorio.Net.Interfaces.Logic;

public interface IResourceLock
{
  void Done();

  void WaitToRead();

  void WaitToWrite();
}
