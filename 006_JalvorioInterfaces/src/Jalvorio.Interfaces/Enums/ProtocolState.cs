namespace Jalvorio.Net.Interfaces.Enums;

public enum EngineState
{
  Failed = 0,
  OutOfSynch,
  Locked,
  Connected,
  Disconnected,
  Ready
}
