/*
 * A settable snapshot of one service's identity, connection, encoding and readiness, with
 * read-only text and icon values for display.
 */
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.WebUI;

public interface IServiceInfo
{
  string Di { get; set; }
  string DId { get; set; }
  string DLoc { get; set; }
  string Do { get; set; }
  string Encoding { get; set; }
  int ErrorCount { get; set; }
  string IPAddress { get; set; }
  string LastId { get; set; }
  DateTime LastLogin { get; set; }
  string LastLoginAsString { get; }
  string Prio { get; set; }
  bool ReadyToReceive { get; set; }
  string ReadyIcon { get; }
  ServiceState State { get; set; }
  string StateIcon { get; }
  string Version { get; set; }

  /// <summary>
  /// Takes another IServiceInfo as its source, so an existing entry can be refreshed in place.
  /// </summary>
  void Update(IServiceInfo updatedInfo);
}
