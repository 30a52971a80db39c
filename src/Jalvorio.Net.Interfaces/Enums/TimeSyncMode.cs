namespace Jalvorio.Net.Interfaces.Enums;

public enum TimeSyncMode
{ 
  /// <summary>
  /// Off is zero, the default: the clock is not synchronised.
  /// </summary>
  Off,
  SyncToClients,
  SyncFromClient,
  SyncFromToClients,

  // SimpleRuntimeSettings' defaults: clock kept by NTP, or taken from the network
  Ntp = SyncToClients,
  Network = SyncFromToClients
}
