using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

/// <summary>
///     describes the protocol states.
/// </summary>
public interface IProtocolState
{
	/// <summary>
	///     gets the decoded object.
	/// </summary>
	IMilanixBase DecodedObject { get; }

	/// <summary>
	/// Number of characters the <see cref="IProtocolState"/> needs to continue
	/// </summary>
	/// <remarks>These are characters, that is exactly what they are. View this as VISUAL CHARACTERS.</remarks>
	int NumberOfCharsToRead { get; }

	/// <summary>
	/// Number of bytes the <see cref="IProtocolState"/> needs to continue
	/// </summary>
	/// <remarks>This is always the exact size of <see cref="byte"/> needed.</remarks>
	int NumberOfBytesToRead { get; }

	/// <summary>
	///     Gets the Engine's state.
	/// </summary>
	/// <remarks>
	///     This can be used to be independant of the Machine's Type, therefor preventing invalid casting.
	/// </remarks>
	EngineState State { get; }

	/// <summary>
	///     Decodes a Buffer into Milanix-Object.
	/// </summary>
	/// <param name="buffer">Buffer to decode.</param>
	/// <param name="length"> </param>
	/// <param name="context"></param>
	int Decode(byte[] buffer, int length, string context = null);

	/// <summary>
	///     Reinitialize the instance with the properties of the last decoded object.
	/// </summary>
	void Initialize(IMilanixBase lastUsed);
}
