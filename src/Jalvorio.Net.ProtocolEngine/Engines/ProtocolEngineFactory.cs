/*
 * Creates a protocol engine as a new ProtocolEngineReference, which builds its own states around
 * the given domain factory and settings.
 */
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.ProtocolEngine;

/// <inheritdoc />
public class ProtocolEngineFactory : IProtocolEngineFactory
{
	/// <inheritdoc />
	public IProtocolEngine GetProtocolEngine(IMilanixDomainFactory factory, IRuntimeSettings settings)
	{
		return new ProtocolEngineReference(factory, settings);
	}
}
