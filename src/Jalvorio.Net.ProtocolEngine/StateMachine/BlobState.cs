/*
 * Copies the raw blob payload from the buffer into the blob prepared by BlobHeaderState.
 * Initialize takes that blob and sets NumberOfCharsToRead from its Length. Decode checks the
 * buffer size, copies the payload and sets NumberOfCharsToRead to zero, which makes DecodedObject
 * return the blob. A short buffer or a failed copy makes the error state current.
 */
using System;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

public class BlobState : ProtocolStateBase, IProtocolState
{
    /// <summary>
    /// Common header plus blob header, in characters. The copy starts at this count times CharSize.
    /// </summary>
    private const int TotalBlobHeaderSize = 45;
    private IMilanixBlob m_Blob;

    public BlobState(ProtocolEngineReference engineReference)
        : base(engineReference)
    {
        m_Blob = m_EngineReference.DomainFactory.GetBlob();
        NumberOfCharsToRead = m_Blob.Length;
    }

    /// <summary>
    /// Becomes non-null once ExpectBlob sets NumberOfCharsToRead to zero, which the failure path
    /// does as well.
    /// </summary>
    public IMilanixBase DecodedObject => NumberOfCharsToRead == 0 ? m_Blob : null;

    public EngineState State => EngineState.ExpectingBlob;

    public int Decode(byte[] buffer, int length, string context = null)
    {
        if (length < NumberOfCharsToRead + TotalBlobHeaderSize)
        {
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            return ChangeState(m_EngineReference.ErrorState);
        }
        return ExpectBlob(buffer, context);
    }

    public void Initialize(IMilanixBase lastUsed)
    {
        // The previous object must be an IMilanixBlob; any other type makes the cast throw
        // InvalidCastException.
        m_Blob = lastUsed == null ? m_EngineReference.DomainFactory.GetBlob() : (IMilanixBlob)lastUsed;
        NumberOfCharsToRead = m_Blob.Length;
    }

    private int ExpectBlob(byte[] buffer, string context = null)
    {
        try
        {
            // The payload is copied as raw bytes without decoding, so Length counts bytes here.
            // Example: Length 100 with CharSize 2 copies buffer bytes 90 to 189.
            m_Blob.Data = new byte[m_Blob.Length];
            Array.Copy(buffer, 45 * m_EngineReference.CharSize, m_Blob.Data, 0, m_Blob.Length);
            NumberOfCharsToRead = 0;
            // Returns zero and leaves this state current.
            return 0;
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in blob data length of {m_Blob}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            NumberOfCharsToRead = 0;
        }
        return ChangeState(m_EngineReference.ErrorState);
    }

    private int ChangeState(IProtocolState newState)
    {
        newState.Initialize(m_Blob);
        m_EngineReference.CurrentState = newState;
        return m_EngineReference.CurrentState.NumberOfCharsToRead;
    }
}
