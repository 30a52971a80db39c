/*
 * Parses the 40-character common header that starts every package and uses its one-character id to
 * pick the state for the body. While the engine still holds the configured non-Unicode encoding,
 * it inspects the first bytes to choose a single-byte, little-endian or big-endian UTF-16 encoding
 * and stores it on the engine for all later states. The fields are read in order: id, version,
 * DId, DLoc, timestamp. Each has its own try block, so a bad field is logged, counted and usually
 * given a fallback without stopping the others. Every new header object gets a tag from a static
 * counter shared by all instances.
 */
using System;
using System.Threading;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

public class HeaderState : ProtocolStateBase, IProtocolState
{
    /// <summary>
    /// Counted in characters; byte offsets below scale it by CharSize.
    /// </summary>
    public const int HeaderLength = 40;
    /// <summary>
    /// Shared by all instances and incremented with Interlocked, so instances on different threads
    /// never get the same tag. The first tag handed out is 10001.
    /// </summary>
    private static int s_Tag = 10000;
    private IMilanixBase m_Base;

    public HeaderState(ProtocolEngineReference engineReference)
        : base(engineReference)
    {
        m_Base = m_EngineReference.DomainFactory.GetBase();
        m_Base.Header.Tag = Interlocked.Increment(ref s_Tag);
        m_Logger.Trace($"Created new id {m_Base.Header.Tag}");
        NumberOfCharsToRead = HeaderLength;
        // Clears the engine's fatal error so each package starts at Ok; the body states check it
        // later.
        m_EngineReference.LastFatalError = ProtocolError.Ok;
    }

    public IMilanixBase DecodedObject => null;

    public EngineState State => EngineState.ExpectingHeader;

    public int Decode(byte[] buffer, int length, string context = null)
    {
        // This first check runs before any encoding is detected, so it compares the raw length
        // with the character count.
        if (length < NumberOfCharsToRead)
        {
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            return ChangeState(m_EngineReference.ErrorState);
        }
        // Detection runs only while the encoding is still the configured non-Unicode one. Once a
        // UTF-16 encoding is set, it is kept.
        if (m_EngineReference.Encoding.CodePage == m_EngineReference.RuntimeSettings.NonUnicodeEncoding)
        {
            var serverCharSize = m_EngineReference.CharSize;
            var clientCharSize = DetectEncoding(buffer, context);
            if (clientCharSize > serverCharSize)
            {
                // Converts the byte length into characters for two-byte clients. Example: 80 bytes
                // with client size 2 and server size 1 gives 40 characters.
                length /= clientCharSize;
            }
        }
        else
        {
            m_Logger.Trace("Encoding already set to {Encoding}", m_EngineReference.Encoding.CodePage);
        }
        if (length < NumberOfCharsToRead)
        {
            // Too few characters: this state stays current, subtracts what arrived and returns the
            // count still missing.
            NumberOfCharsToRead -= length;
            return NumberOfCharsToRead;
        }
        return ExpectHeader(buffer, context);
    }

    public void Initialize(IMilanixBase lastUsed)
    {
        if (lastUsed == null)
        {
            m_Base = m_EngineReference.DomainFactory.GetBase();
            m_Base.Header.Tag = Interlocked.Increment(ref s_Tag);
            m_Logger.Trace($"Created new id {m_Base.Header.Tag}");
        }
        else
        {
            m_Base = m_EngineReference.DomainFactory.GetBase(lastUsed.Header);
            // Called with a previous object, it keeps that header through the factory and logs the
            // call as an error.
            m_Logger.Error("HeaderState initialized again!!");
        }
        NumberOfCharsToRead = HeaderLength;
        m_EngineReference.LastFatalError = ProtocolError.Ok;
    }

    private int ChangeState(IProtocolState newState)
    {
        newState.Initialize(m_Base);
        m_EngineReference.CurrentState = newState;
        return m_EngineReference.CurrentState.NumberOfCharsToRead;
    }

    private int ExpectHeader(byte[] buffer, string context = null)
    {
        // Character offsets: id 0, version 1 to 5, DId 6 to 15, DLoc 16 to 25, timestamp 26 to 39.
        // Each offset is scaled by CharSize.
        var header = m_Base.Header;
        var result = 0;
        try
        {
            header.Id = (HeaderId)m_EngineReference.Encoding.GetChars(buffer, 0, m_EngineReference.CharSize)[0];
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Header Id: {ex.Message}");
            m_EngineReference.LastFatalError = ProtocolError.HeaderIdNotCorrect;
            m_EngineReference.ErrorCount++;
        }
        try
        {
            header.Version = ByteToString.GetString(m_EngineReference.Encoding, buffer, m_EngineReference.CharSize, 5 * m_EngineReference.CharSize);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Header Version: {ex.Message}");
            // A bad version is fatal only for login headers; every header falls back to the
            // default version string.
            if (header.Id == HeaderId.Login)
            {
                m_EngineReference.LastFatalError = ProtocolError.VersionNotCorrect;
            }
            m_EngineReference.ErrorCount++;
            header.Version = "01.50";
        }
        try
        {
            header.DId = ByteToString.GetString(m_EngineReference.Encoding, buffer, 6 * m_EngineReference.CharSize, 10 * m_EngineReference.CharSize);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Header DId: {ex.Message}");
            m_EngineReference.LastFatalError = ProtocolError.DIdNotCorrect;
            m_EngineReference.ErrorCount++;
        }
        try
        {
            header.DLoc = ByteToString.GetString(m_EngineReference.Encoding, buffer, 16 * m_EngineReference.CharSize, 10 * m_EngineReference.CharSize);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in header DLoc: {ex.Message}");
            m_EngineReference.LastFatalError = ProtocolError.DLocNotCorrect;
            m_EngineReference.ErrorCount++;
        }
        try
        {
            header.TimeStamp = ByteToString.GetString(m_EngineReference.Encoding, buffer, 26 * m_EngineReference.CharSize, 14 * m_EngineReference.CharSize).ToDateTime();
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in header TimeStamp of {header.DId}/{header.DLoc}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.TimeStampNotCorrect;
            // Falls back to the local current time, so the header always has a timestamp.
            header.TimeStamp = DateTime.Now;
        }
        try
        {
            m_Logger.Trace($"Using id {header.Tag} for new header {header.DId}/{header.DLoc}");
            // Returns the next state's NumberOfCharsToRead, which tells the caller how much to
            // supply next.
            result = SetNextState(header.Id);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Error setting next state for {header.DId}/{header.DLoc}: {ex.Message}");
            NumberOfCharsToRead = 0;
            return ChangeState(m_EngineReference.ErrorState);
        }
        return result;
    }

    private int DetectEncoding(byte[] buffer, string context = null)
    {
        // Stays 1 for the single-byte and fallback cases; only the two UTF-16 branches set it to
        // 2.
        var clientCharSize = 1;
        if (buffer[0] != 0 && buffer[1] == 48 && (buffer[2] == 49 || buffer[2] == 50 || buffer[2] == 51) && buffer[3] == 46)
        {
            // Single-byte layout: no zero bytes among the id and the start of the version field.
            m_EngineReference.Encoding = System.Text.Encoding.GetEncoding(m_EngineReference.RuntimeSettings.NonUnicodeEncoding);
        }
        else if (buffer[0] != 0 && buffer[1] == 0 && buffer[2] == 48 && buffer[3] == 0 && (buffer[4] == 49 || buffer[4] == 50 || buffer[4] == 51) && buffer[5] == 0 && buffer[6] == 46)
        {
            // The same character pattern with a zero byte after each character marks little-endian
            // UTF-16.
            m_EngineReference.Encoding = System.Text.Encoding.Unicode;
            clientCharSize = 2;
        }
        else if (buffer[0] == 0 && buffer[1] != 0 && buffer[2] == 0 && buffer[3] == 48 && buffer[4] == 0 && (buffer[5] == 49 || buffer[5] == 50 || buffer[5] == 51) && buffer[6] == 0 && buffer[7] == 46)
        {
            // A zero byte before each character marks big-endian UTF-16.
            m_EngineReference.Encoding = System.Text.Encoding.BigEndianUnicode;
            clientCharSize = 2;
        }
        else
        {
            // When no pattern matches, the engine uses code page 1252, and the log shows the first
            // ten buffer bytes in hex.
            m_EngineReference.Encoding = System.Text.Encoding.GetEncoding(1252);
            var errorString = $"Error, can't detect encoding from {buffer[0]:x} {buffer[1]:x} {buffer[2]:x} {buffer[3]:x} {buffer[4]:x} {buffer[5]:x} {buffer[6]:x} {buffer[7]:x} {buffer[8]:x} {buffer[9]:x}, buffer size {buffer.Length}";
            m_Logger.Error(context + " - " + errorString + ", using Windows 1252 as fallback");
        }
        return clientCharSize;
    }

    private int SetNextState(HeaderId headerId)
    {
        int result;
        switch (headerId)
        {
            case HeaderId.Login:
                // Each branch initializes the chosen body state with this header object and makes
                // it current.
                result = ChangeState(m_EngineReference.LoginState);
                break;
            case HeaderId.Reference:
                result = ChangeState(m_EngineReference.ReferenceState);
                break;
            case HeaderId.Ready:
                result = ChangeState(m_EngineReference.ReadyState);
                break;
            case HeaderId.Message:
                result = ChangeState(m_EngineReference.MessageState);
                break;
            case HeaderId.Blob:
                result = ChangeState(m_EngineReference.BlobHeaderState);
                break;
            default:
                // Any id without a body state goes to the error state.
                result = ChangeState(m_EngineReference.ErrorState);
                break;
        }
        return result;
    }
}
