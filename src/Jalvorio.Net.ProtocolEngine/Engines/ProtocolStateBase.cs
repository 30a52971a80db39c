using Jalvorio.Net.Interfaces.Enums;
using NLog;

namespace Jalvorio.Net.ProtocolEngine;

/// <summary>
///     Describes the Protocol
/// </summary>
public class ProtocolStateBase
{
	/// <summary>Logger for the protocol states.</summary>
	protected readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

	/// <summary>Reference to the ProtocolEngineReference, so each object has access to all others through this reference</summary>
	protected readonly ProtocolEngineReference m_EngineReference;

	/// <inheritdoc />
	protected ProtocolStateBase(ProtocolEngineReference engineReference)
	{
		// Not checked for null here. Derived states reach the engine and the other states through
		// this field, and being readonly it cannot be reassigned after construction.
		m_EngineReference = engineReference;
	}

	/// <inheritdoc />
	public int NumberOfCharsToRead { get; protected set; }

	/// <inheritdoc />
	public int NumberOfBytesToRead { get; protected set; }
}
