/*
 * Decodes a ready packet after the 40-character header: a 1-character repeat code and a
 * 14-character point in time. Decode checks the length, and ExpectReady parses both fields,
 * logging and counting any failure while still trying the other field. The engine moves to its
 * error state when the buffer is too short or when LastFatalError is not None after parsing.
 */
using System;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.ProtocolEngine;

/// <inheritdoc />
public class ReadyState : ProtocolStateBase, IProtocolState
{
	private const int ReadyLength = 1 + 14;
	private IMilanixReady m_Ready;

	/// <inheritdoc />
	public ReadyState(ProtocolEngineReference engineReference) : base(engineReference)
	{
		m_Ready = m_EngineReference.DomainFactory.GetReady();
		NumberOfCharsToRead = ReadyLength;
	}

	/// <inheritdoc />
	public IMilanixBase DecodedObject => ((NumberOfCharsToRead == 0) ? m_Ready : null);

	/// <inheritdoc />
	public EngineState State => EngineState.Ready;

	/// <inheritdoc />
	public int Decode(byte[] buffer, int length, string context = null)
	{
		int nextState;
		// Example: with CharSize 1 the buffer must hold (15 + 40) * 1 = 55 bytes, and a shorter
		// buffer goes straight to the error state.
		if (length < (NumberOfCharsToRead + ProtocolSizes.HeaderSize) * m_EngineReference.CharSize)
		{
			nextState = ChangeState(m_EngineReference.ErrorState);
		}
		else
		{
			nextState = ExpectReady(buffer, context);
		}

		return nextState;
	}

	/// <inheritdoc />
	public void Initialize(IMilanixBase lastUsed)
	{
		// A header carried over from the previous object is reused; when there is no object or no
		// header, a fresh ready object is taken.
		m_Ready = ((lastUsed?.Header == null)
			? m_EngineReference.DomainFactory.GetReady()
			: m_EngineReference.DomainFactory.GetReady(lastUsed.Header));

		NumberOfCharsToRead = ReadyLength;
	}

	private int ChangeState(IProtocolState newState)
	{
		newState.Initialize(m_Ready);
		m_EngineReference.CurrentState = newState;
		return m_EngineReference.CurrentState.NumberOfCharsToRead;
	}

	private int ExpectReady(byte[] buffer, string context = null)
	{
		try
		{
			m_Ready.Repeat =
				(RepeatInfo)ByteToString.GetString(m_EngineReference.Encoding, buffer,
					40 * m_EngineReference.CharSize,
					1 * m_EngineReference.CharSize).ToInt(true);
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Error in Repeat of {m_Ready}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixReadyRepeat;
		}

		try
		{
			m_Ready.SincePointInTime =
				ByteToString.GetString(m_EngineReference.Encoding, buffer, 41 * m_EngineReference.CharSize,
					14 * m_EngineReference.CharSize).ToDateTime();
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Error in SincePointInTime of {m_Ready}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixReadyTime;
		}

		NumberOfCharsToRead = 0;

		// LastFatalError is read from the engine, so any value other than None there, not only one
		// set in this call, sends the engine to the error state.
		return m_EngineReference.LastFatalError == ProtocolError.None ? 0 : ChangeState(m_EngineReference.ErrorState);
	}
}
