/*
 * Decodes the reference block that follows the 40-character header and comes before a data
 * payload: the operation, the reference id, five text fields, the position, a result text, the
 * data type and the payload length. ExpectReference fills a data object one field at a time,
 * logging and counting any failure without stopping. It always hands that object to the engine's
 * data state, and that state's character count becomes the return value. Only a buffer shorter
 * than the fixed size makes Decode jump to the error state instead.
 */
using System;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.ProtocolEngine;

/// <inheritdoc />
public class ReferenceState : ProtocolStateBase, IProtocolState
{
	/// <summary>
	/// 76 characters of reference plus 85 characters of data fields make 161 in total, the same as
	/// ProtocolSizes.ReferenceSize; the offsets in ExpectReference run from 40 to 200.
	/// </summary>
	private const int ReferenceLength =
		// Reference
		1 + 1 + 10 + 10 + 15 + 25 + 10 + 4 +
		// Data
		80 + 1 + 4;

	private IMilanixData m_Data;

	/// <inheritdoc />
	public ReferenceState(ProtocolEngineReference engineReference) : base(engineReference)
	{
		m_Data = m_EngineReference.DomainFactory.GetData();
		NumberOfCharsToRead = ReferenceLength;
	}

	/// <inheritdoc />
	public IMilanixBase DecodedObject => null;

	/// <inheritdoc />
	public EngineState State => EngineState.ReferenceData;

	/// <inheritdoc />
	public int Decode(byte[] buffer, int length, string context = null)
	{
		int nextState;
		// This compares against 40 + 161 = 201 bytes without scaling by CharSize.
		if (length < ProtocolSizes.HeaderSize + ProtocolSizes.ReferenceSize)
		{
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixSize;
			nextState = SetError();
		}
		else
		{
			nextState = ExpectReference(buffer, context);
		}

		return nextState;
	}

	/// <inheritdoc />
	public void Initialize(IMilanixBase lastUsed)
	{
		if (lastUsed is null)
			m_Data = m_EngineReference.DomainFactory.GetData();
		else
			m_Data = m_EngineReference.DomainFactory.GetData(lastUsed.Header);

		NumberOfCharsToRead = ReferenceLength;
	}

	private int ChangeState(IProtocolState newState)
	{
		newState.Initialize(m_Data);
		m_EngineReference.CurrentState = newState;
		return m_EngineReference.CurrentState.NumberOfCharsToRead;
	}

	/// <summary>
	/// Example offsets with CharSize 2: the operation is at byte 80, the reference id at 82, the
	/// data type at 392, and the length at bytes 394 to 401.
	/// </summary>
	private int ExpectReference(byte[] buffer, string context = null)
	{
		var reference = m_Data.Reference;
		try
		{
			m_Data.Operation =
				(Operation)m_EngineReference.Encoding.GetChars(buffer, 40 * m_EngineReference.CharSize,
					m_EngineReference.CharSize)[0];
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in Operation of {m_Data}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixOperation;
		}

		try
		{
			reference.Id =
				(ReferenceId)m_EngineReference.Encoding.GetChars(buffer, 41 * m_EngineReference.CharSize,
					m_EngineReference.CharSize)[0];
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in ReferenceId of {m_Data}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixReferenceId;
		}

		// These five text fields have no try blocks of their own, so an exception here leaves both
		// ExpectReference and Decode.
		reference.KbaNumber = ByteToString.GetString(m_EngineReference.Encoding, buffer,
			42 * m_EngineReference.CharSize, 10 * m_EngineReference.CharSize);
		reference.CustomerNumber = ByteToString.GetString(m_EngineReference.Encoding, buffer,
			52 * m_EngineReference.CharSize, 10 * m_EngineReference.CharSize);
		reference.LicensePlate = ByteToString.GetString(m_EngineReference.Encoding, buffer,
			62 * m_EngineReference.CharSize, 15 * m_EngineReference.CharSize);
		reference.IdentificationNumber = ByteToString.GetString(m_EngineReference.Encoding, buffer,
			77 * m_EngineReference.CharSize, 25 * m_EngineReference.CharSize);
		reference.OrderNumber = ByteToString.GetString(m_EngineReference.Encoding, buffer,
			102 * m_EngineReference.CharSize, 10 * m_EngineReference.CharSize);

		try
		{
			m_Data.Position =
				ByteToString.GetString(m_EngineReference.Encoding, buffer, 112 * m_EngineReference.CharSize,
					4 * m_EngineReference.CharSize).ToInt(true);
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in Position of {m_Data}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			// Only a Pkw reference makes a bad position fatal; for any other id the error is only
			// counted, and Position falls back to 0 in both cases.
			if (reference.Id == ReferenceId.Pkw)
				m_EngineReference.LastFatalError = ProtocolError.MilanixPosition;

			m_Data.Position = 0;
		}

		m_Data.Result = ByteToString.GetString(m_EngineReference.Encoding, buffer,
			116 * m_EngineReference.CharSize, 80 * m_EngineReference.CharSize);

		try
		{
			var dataType = ByteToString.GetString(m_EngineReference.Encoding, buffer,
				196 * m_EngineReference.CharSize, m_EngineReference.CharSize).ToDataType();

			// Only the four listed data types are stored; any other value leaves DataType
			// unassigned and records MilanixType.
			switch (dataType)
			{
				case DataType.Cleartext:
				case DataType.ZLib:
				case DataType.B64V2:
				case DataType.Blob:
					m_Data.DataType = dataType;
					break;
				default:
					m_Logger.Error($"{context} - Protocol-Error in DataType of {m_Data}: '{(char)dataType}'");
					m_EngineReference.ErrorCount++;
					m_EngineReference.LastFatalError = ProtocolError.MilanixType;
					break;
			}
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in DataType of {m_Data}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixType;
		}

		try
		{
			var length = ByteToString.GetString(m_EngineReference.Encoding, buffer,
				197 * m_EngineReference.CharSize, 4 * m_EngineReference.CharSize).ToInt(false);

			// The 4-character length at offset 197 goes to SetLength, and a parse failure sets 0
			// instead.
			m_Data.SetLength(length);
		}
		catch (Exception exc)
		{
			m_Logger.Error($"{context} - Protocol-Error in Data Length of {m_Data}: {exc.Message}");
			m_EngineReference.ErrorCount++;
			m_EngineReference.LastFatalError = ProtocolError.MilanixSize;
			m_Data.SetLength(0);
		}

		// This line is reached whatever errors were recorded above, so the data state always
		// receives the object built here.
		return ChangeState(m_EngineReference.DataState);
	}

	private int SetError()
	{
		m_EngineReference.CurrentState = m_EngineReference.ErrorState;
		return m_EngineReference.CurrentState.NumberOfCharsToRead;
	}
}
