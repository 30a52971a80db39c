/*
 * Builds a protocol engine from a domain factory and runtime settings supplied by the caller.
 */
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.Interfaces.Logic;

public interface IProtocolEngineFactory
{
  IProtocolEngine GetProtocolEngine(IMilanixDomainFactory factory, IRuntimeSettings settings);
}
