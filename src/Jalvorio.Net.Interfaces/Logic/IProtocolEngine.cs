/*
 * A stateful decoder that turns raw bytes into domain objects using a swappable domain factory. It
 * exposes how many bytes and chars it expects next, its error count, its last fatal error and its
 * current EngineState.
 */
using System.Text;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Logic;

public interface IProtocolEngine
{
  Int32 CharSize { get; }

  int ErrorCount { get; }

  ProtocolError LastFatalError { get; }

  int NumberOfCharsToRead { get; }

  int NumberOfBytesToRead { get; }

  IMilanixBase DecodedObject { get; }

  IMilanixDomainFactory DomainFactory { get; set; }

  Encoding Encoding { get; }

  IRuntimeSettings RuntimeSettings { get; }

  EngineState State { get; }
  /// <summary>
  /// The length is passed separately from the buffer; the context string is optional.
  /// </summary>
  int Decode(byte[] buffer, int length, string context = null);

  void Reset();
}
