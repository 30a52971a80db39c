/*
 * Decodes a message packet that follows the 40-character header: a 4-character number, a
 * 1-character severity and an 80-character text, each read at a character offset scaled by the
 * engine's CharSize. Decode checks the buffer length first, then ExpectMessage fills the current
 * message object one field at a time. A failure in one field is logged and counted, but the next
 * field is still read. Only a failed length check or a failed text read moves the engine to its
 * error state, through ChangeState, which hands the message to that state.
 */
using System;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.ProtocolEngine;

/// <inheritdoc />
public class MessageState : ProtocolStateBase, IProtocolState
{
	/// <summary>
	/// 85 characters follow the header, so header and body together are 125 characters, and Decode
	/// multiplies that by CharSize to get bytes.
	/// </summary>
	private const int MessageLength = 4 + 1 + 80; // only characters, not bytes!
	private IMilanixMessage m_Message;

	/// <inheritdoc />
	public MessageState(ProtocolEngineReference engineReference) : base(engineReference)
	{
		m_Message = m_EngineReference.DomainFactory.GetMessage();
		NumberOfCharsToRead = MessageLength;
	}

	/// <inheritdoc />
	public IMilanixBase DecodedObject => ((NumberOfCharsToRead == 0) ? m_Message : null);

	/// <inheritdoc />
	public EngineState State => EngineState.Message;

	/// <inheritdoc />
	public int Decode(byte[] buffer, int length, string context = null)
	{
		var nextState = 0;
		// Example: with CharSize 2 the buffer must hold (85 + 40) * 2 = 250 bytes, and anything
		// shorter is counted as a size error.
		if (length < (NumberOfCharsToRead + ProtocolSizes.HeaderSize) * m_EngineReference.CharSize)
		{
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixSize;
			nextState = ChangeState(m_EngineReference.ErrorState);
		}
		else
		{
			nextState = ExpectMessage(buffer, context);
		}

		return nextState;
	}

	/// <inheritdoc />
	public void Initialize(IMilanixBase lastUsed)
	{
		if (lastUsed is null)
			m_Message = m_EngineReference.DomainFactory.GetMessage();
		else
			m_Message = m_EngineReference.DomainFactory.GetMessage(lastUsed.Header);

		NumberOfCharsToRead = MessageLength;
	}

	private int ExpectMessage(byte[] buffer, string context = null)
	{
		int errorState;
		try
		{
			m_Message.Number =
				ByteToString.GetString(m_EngineReference.Encoding, buffer, 40 * m_EngineReference.CharSize,
					4 * m_EngineReference.CharSize)
					.ToInt(true);
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in message number of {m_Message}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixMessageNumber;
		}

		try
		{
			m_Message.Severity =
				(MessageSeverity)m_EngineReference.Encoding.GetChars(buffer,
					44 * m_EngineReference.CharSize, m_EngineReference.CharSize)[0];
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in message severity of {m_Message}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixMessageSeverity;
		}

		try
		{
			m_Message.Message = ByteToString.GetString(m_EngineReference.Encoding, buffer,
				45 * m_EngineReference.CharSize, 80 * m_EngineReference.CharSize);
			// Zero marks the message as complete, which makes DecodedObject return it; errors in
			// the number or severity above still leave the result at 0.
			NumberOfCharsToRead = 0;
			errorState = 0;
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in message text of {m_Message}: {exc.Message}");
			NumberOfCharsToRead = 0;
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixSize;
			errorState = ChangeState(m_EngineReference.ErrorState);
		}

		return errorState;
	}

	private int ChangeState(IProtocolState newState)
	{
		newState.Initialize(m_Message);
		m_EngineReference.CurrentState = newState;
		return m_EngineReference.CurrentState.NumberOfCharsToRead;
	}
}
