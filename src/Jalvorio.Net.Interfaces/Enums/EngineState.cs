namespace Jalvorio.Net.Interfaces.Enums;

public enum EngineState
{
  /// <summary>
  /// Failed is zero, so a default EngineState reads as Failed (alias Error).
  /// </summary>
  Failed = 0,
  OutOfSynch,
  Locked,
  Connected,
  Disconnected,
  Ready,
  ExpectingHeader,
  ExpectingLogin,
  ReferenceData,
  ExpectingData,
  Message,
  ExpectingBlobHeader,
  ExpectingBlob,

  Error = Failed,
  // raw bytes are read while a blob part is expected (ProtocolEngine, MilanixPortal)
  Blob = ExpectingBlob,
}
