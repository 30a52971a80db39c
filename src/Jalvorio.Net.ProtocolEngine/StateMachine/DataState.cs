/*
 * Decodes the payload that follows a 201-character prefix into a string on the data object.
 * Initialize takes the object from the previous state, or a fresh one, and reads the expected
 * length from it. Decode checks the buffer size, then chooses between the sliced order or vehicle
 * layouts and a single fixed-width read. A successful read returns zero and exposes the object
 * through DecodedObject. An exception, or a fatal error recorded earlier on the plain path, makes
 * the error state current.
 */
using System;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

public class DataState : ProtocolStateBase, IProtocolState
{
    private IMilanixData m_Data;

    public DataState(ProtocolEngineReference engineReference)
        : base(engineReference)
    {
        m_Data = m_EngineReference.DomainFactory.GetData();
        NumberOfCharsToRead = m_Data.Length;
    }

    public IMilanixBase DecodedObject => NumberOfCharsToRead == 0 ? m_Data : null;

    public EngineState State => EngineState.ExpectingData;

    public int Decode(byte[] buffer, int length, string context = null)
    {
        // Requires room for the 201-character prefix plus the expected payload length.
        if (length < NumberOfCharsToRead + 201)
        {
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            return ChangeState(m_EngineReference.ErrorState);
        }
        return ExpectData(buffer, context);
    }

    public void Initialize(IMilanixBase lastUsed)
    {
        if (lastUsed == null)
        {
            m_Data = m_EngineReference.DomainFactory.GetData();
        }
        else
        {
            // The previous object must be an IMilanixData, or the cast throws.
            m_Data = (IMilanixData)lastUsed;
        }
        NumberOfCharsToRead = m_Data.Length;
    }

    private int ExpectData(byte[] buffer, string context = null)
    {
        try
        {
            // Order and vehicle references from a DId that passes IsCustomerService use sliced
            // layouts; everything else falls through to the plain read.
            if (m_Data.Header.DId.IsCustomerService())
            {
                if (m_Data.Reference.Id == ReferenceId.ReferenceOrders)
                {
                    // Both the start offset and the byte count are scaled by CharSize.
                    m_Data.Data = ByteToString.ReadOrderSlices(m_EngineReference.Encoding, buffer, 201 * m_EngineReference.CharSize, m_Data.Length * m_EngineReference.CharSize);
                    NumberOfCharsToRead = 0;
                    return 0;
                }
                if (m_Data.Reference.Id == ReferenceId.ReferenceVehicles)
                {
                    m_Data.Data = ByteToString.ReadVehicleSlices(m_EngineReference.Encoding, buffer, 201 * m_EngineReference.CharSize, m_Data.Length * m_EngineReference.CharSize);
                    NumberOfCharsToRead = 0;
                    return 0;
                }
            }
            m_Data.Data = ByteToString.GetString(m_EngineReference.Encoding, buffer, 201 * m_EngineReference.CharSize, m_Data.Length * m_EngineReference.CharSize);
            NumberOfCharsToRead = 0;
            // Only the plain path checks LastFatalError. A fatal error set earlier for this
            // package routes to the error state even though the data was read.
            if (m_EngineReference.LastFatalError == ProtocolError.Ok)
            {
                return 0;
            }
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in data of {m_Data}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            // Zeroing the count also makes DecodedObject return the object after a failure.
            NumberOfCharsToRead = 0;
        }
        return ChangeState(m_EngineReference.ErrorState);
    }

    private int ChangeState(IProtocolState newState)
    {
        // The next state receives this data object through its Initialize.
        newState.Initialize(m_Data);
        m_EngineReference.CurrentState = newState;
        return m_EngineReference.CurrentState.NumberOfCharsToRead;
    }
}
