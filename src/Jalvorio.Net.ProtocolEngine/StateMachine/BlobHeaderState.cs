/*
 * Decodes the five-character blob header that follows the common header and hands the prepared
 * blob to the engine's BlobState, which reads the payload. It reads a one-character sequence value
 * and a four-character data length at fixed character offsets. A failure in either field is logged
 * and counted, and the state still moves on to BlobState. Only a buffer too short for the common
 * header plus the blob header sends the engine to the error state.
 */
using System;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

public class BlobHeaderState : ProtocolStateBase, IProtocolState
{
    /// <summary>
    /// Counted in characters, not bytes, and excludes the common header.
    /// </summary>
    private const int BlobHeaderLength = 5;
    /// <summary>
    /// Replaced on each Initialize, then passed to BlobState, which takes its expected payload
    /// length from this object.
    /// </summary>
    private IMilanixBlob m_Blob;

    public BlobHeaderState(ProtocolEngineReference engineReference)
        : base(engineReference)
    {
        m_Blob = m_EngineReference.DomainFactory.GetBlob();
        NumberOfCharsToRead = BlobHeaderLength;
    }

    /// <summary>
    /// Always null here; the finished blob is exposed only by BlobState.
    /// </summary>
    public IMilanixBase DecodedObject => null;

    public EngineState State => EngineState.ExpectingBlobHeader;

    public int Decode(byte[] buffer, int length, string context = null)
    {
        // Compared in bytes: the character count of header plus blob header is scaled by CharSize,
        // so a two-byte encoding needs twice as many bytes.
        if (length < (NumberOfCharsToRead + ProtocolSizes.HeaderSize) * m_EngineReference.CharSize)
        {
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            // SetError makes the error state current without calling its Initialize, unlike
            // ChangeState.
            return SetError();
        }
        return ExpectBlobHeader(buffer, context);
    }

    public void Initialize(IMilanixBase lastUsed)
    {
        // When a previous object exists, its header is passed to the factory, so the blob is built
        // from the header HeaderState just parsed.
        m_Blob = lastUsed == null ? m_EngineReference.DomainFactory.GetBlob() : m_EngineReference.DomainFactory.GetBlob(lastUsed.Header);
        NumberOfCharsToRead = BlobHeaderLength;
    }

    private int SetError()
    {
        m_EngineReference.CurrentState = m_EngineReference.ErrorState;
        return m_EngineReference.CurrentState.NumberOfCharsToRead;
    }

    private int ExpectBlobHeader(byte[] buffer, string context = null)
    {
        try
        {
            // Reads the single character right after the common header at character offset 40 and
            // casts its code to BlobSequence.
            m_Blob.Sequence = (BlobSequence)m_EngineReference.Encoding.GetChars(buffer, 40 * m_EngineReference.CharSize, m_EngineReference.CharSize)[0];
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Blob Sequence of {m_Blob}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.BlobHeaderNotAsPlanned;
        }
        try
        {
            // Characters 41 to 44 hold the payload length. With CharSize 2 this reads bytes 82 to
            // 89. If parsing throws, SetLength is not called and processing continues.
            m_Blob.SetLength(ByteToString.GetString(m_EngineReference.Encoding, buffer, 41 * m_EngineReference.CharSize, 4 * m_EngineReference.CharSize).ToInt(false));
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Blob data length of {m_Blob}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.BlobHeaderNotAsPlanned;
        }
        m_Logger.Trace($"Using id {m_Blob.Header.Tag} for new blob header {m_Blob.Header.DId}/{m_Blob.Header.DLoc}");
        // BlobState.Initialize sets its NumberOfCharsToRead from the blob's Length, and that value
        // is returned to the caller.
        return ChangeState(m_EngineReference.BlobState);
    }

    private int ChangeState(IProtocolState newState)
    {
        newState.Initialize(m_Blob);
        m_EngineReference.CurrentState = newState;
        return m_EngineReference.CurrentState.NumberOfCharsToRead;
    }
}
