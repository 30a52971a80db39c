/*
 * Decodes the 119-character login body that follows the common header into a login object. For
 * versions 02.00 and 03.00 it also switches the engine's encoding to the code page the client
 * names. Fields are read at fixed character offsets, most in their own try block, so a bad value
 * is logged, counted and replaced by a default. Whether a bad value also sets LastFatalError
 * depends on the login action parsed first. At the end, any fatal error for this package,
 * including one set by HeaderState, makes the error state current; otherwise Decode returns zero
 * and DecodedObject yields the login.
 */
using System;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.ProtocolEngine;

public class LoginState : ProtocolStateBase, IProtocolState
{
    /// <summary>
    /// Body length in characters, excluding the common header.
    /// </summary>
    private const int LoginLength = 119;
    private IMilanixLogin m_Login;

    public LoginState(ProtocolEngineReference engineReference)
        : base(engineReference)
    {
        m_Login = m_EngineReference.DomainFactory.GetLogin();
        NumberOfCharsToRead = LoginLength;
    }

    public IMilanixBase DecodedObject => NumberOfCharsToRead == 0 ? m_Login : null;

    public EngineState State => EngineState.ExpectingLogin;

    public int Decode(byte[] buffer, int length, string context = null)
    {
        // Compared in bytes: header plus body characters, scaled by CharSize.
        if (length < (NumberOfCharsToRead + ProtocolSizes.HeaderSize) * m_EngineReference.CharSize)
        {
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.IncompletePackageDetected;
            return ChangeState(m_EngineReference.ErrorState);
        }
        return ExpectLogin(buffer, context);
    }

    public void Initialize(IMilanixBase lastUsed)
    {
        // When a previous object exists, its header is passed to the factory, so the login is
        // built from the header HeaderState parsed.
        m_Login = lastUsed == null ? m_EngineReference.DomainFactory.GetLogin() : m_EngineReference.DomainFactory.GetLogin(lastUsed.Header);
        NumberOfCharsToRead = LoginLength;
    }

    private int ChangeState(IProtocolState newState)
    {
        newState.Initialize(m_Login);
        m_EngineReference.CurrentState = newState;
        return m_EngineReference.CurrentState.NumberOfCharsToRead;
    }

    private int ExpectLogin(byte[] buffer, string context = null)
    {
        try
        {
            // The action is read first because later error handling depends on it; its character
            // code is cast directly to LoginAction.
            m_Login.Action = (LoginAction)m_EngineReference.Encoding.GetChars(buffer, 40 * m_EngineReference.CharSize, m_EngineReference.CharSize)[0];
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Action of {m_Login}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            m_EngineReference.LastFatalError = ProtocolError.LoginActionWrong;
            // With the Status fallback, the quality, repeat and time failures below do not set a
            // fatal error.
            m_Login.Action = LoginAction.Status;
        }
        try
        {
            m_Login.Prio = ByteToString.GetString(m_EngineReference.Encoding, buffer, 41 * m_EngineReference.CharSize, m_EngineReference.CharSize).ToInt(true);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Priority of {m_Login}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            // A bad priority is fatal only for Connect; every action falls back to priority 9.
            if (m_Login.Action == LoginAction.Connect)
            {
                m_EngineReference.LastFatalError = ProtocolError.LoginPrioWrong;
            }
            m_Login.Prio = 9;
        }
        try
        {
            m_Login.OutputQuality = (OutputQuality)ByteToString.GetString(m_EngineReference.Encoding, buffer, 42 * m_EngineReference.CharSize, m_EngineReference.CharSize).ToInt(true);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in DoQual of {m_Login}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            // Fatal for every action except Status, as in the repeat and time fields below.
            if (m_Login.Action != LoginAction.Status)
            {
                m_EngineReference.LastFatalError = ProtocolError.LoginDoQualWrong;
            }
            m_Login.OutputQuality = OutputQuality.QualityNotDefined;
        }
        try
        {
            m_Login.InputQuality = (InputQuality)ByteToString.GetString(m_EngineReference.Encoding, buffer, 43 * m_EngineReference.CharSize, m_EngineReference.CharSize).ToInt(true);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in DiQual of {m_Login}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            if (m_Login.Action != LoginAction.Status)
            {
                m_EngineReference.LastFatalError = ProtocolError.LoginDiQualWrong;
            }
            m_Login.InputQuality = InputQuality.QualityNotDefined;
        }
        // Characters 44 to 63. This read is not in a try block, so an exception here leaves
        // Decode.
        m_Login.LicenseKey = ByteToString.GetString(m_EngineReference.Encoding, buffer, 44 * m_EngineReference.CharSize, 20 * m_EngineReference.CharSize);
        try
        {
            m_Login.Repeat = (RepeatInfo)ByteToString.GetString(m_EngineReference.Encoding, buffer, 64 * m_EngineReference.CharSize, m_EngineReference.CharSize).ToInt(true);
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in Repeat of {m_Login}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            if (m_Login.Action != LoginAction.Status)
            {
                m_EngineReference.LastFatalError = ProtocolError.LoginRepeatInfoWrong;
            }
            m_Login.Repeat = RepeatInfo.No;
        }
        try
        {
            m_Login.SincePointInTime = ByteToString.GetString(m_EngineReference.Encoding, buffer, 65 * m_EngineReference.CharSize, 14 * m_EngineReference.CharSize).ToDateTime();
        }
        catch (Exception ex)
        {
            m_Logger.Error($"{context} - Protocol-Error in SincePointInTime of {m_Login}: {ex.Message}");
            m_EngineReference.ErrorCount++;
            if (m_Login.Action != LoginAction.Status)
            {
                m_EngineReference.LastFatalError = ProtocolError.TimeStampNotCorrect;
            }
            m_Login.SincePointInTime = DateTime.Now;
        }
        // Info is characters 79 to 153 and CodePage is 154 to 158. Neither read is guarded.
        m_Login.Info = ByteToString.GetString(m_EngineReference.Encoding, buffer, 79 * m_EngineReference.CharSize, 75 * m_EngineReference.CharSize);
        m_Login.CodePage = ByteToString.GetString(m_EngineReference.Encoding, buffer, 154 * m_EngineReference.CharSize, 5 * m_EngineReference.CharSize);
        // Marks the body complete, so DecodedObject returns the login from here on, whichever
        // state follows.
        NumberOfCharsToRead = 0;
        // Only versions 02.00 and 03.00 with a non-blank code page change the encoding, and the
        // engine keeps the new one for later decoding.
        if (m_Login.CodePage.IsNotNullOrBlank() && (m_Login.Header.Version == "02.00" || m_Login.Header.Version == "03.00"))
        {
            try
            {
                // A non-numeric value or an unknown code page throws. The current encoding then
                // stays, and the error is counted but not fatal.
                var codePage = int.Parse(m_Login.CodePage);
                var previousEncoding = m_EngineReference.Encoding;
                var newEncoding = System.Text.Encoding.GetEncoding(codePage);
                m_EngineReference.Encoding = newEncoding;
                m_Logger.Info($"{context} - Changed encoding from {previousEncoding.EncodingName} to {newEncoding.EncodingName} based on service codepage {codePage}");
            }
            catch (Exception ex)
            {
                m_Logger.Error($"{context} - Protocol-Error in CodePage of {m_Login}: {ex.Message}");
                m_EngineReference.ErrorCount++;
            }
        }
        // Covers fatal errors from any field above and from the header parsed for this package.
        if (m_EngineReference.LastFatalError != ProtocolError.Ok)
        {
            return ChangeState(m_EngineReference.ErrorState);
        }
        return 0;
    }
}
