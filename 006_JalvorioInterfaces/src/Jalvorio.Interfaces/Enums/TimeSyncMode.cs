namespace Jalvorio.Net.Interfaces.Enums;

public enum TimeSyncMode
{ 
  Off,
  SyncToClients,
  SyncFromClient,
  SyncFromToClients
}
