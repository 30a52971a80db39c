/*
 * Decodes a byte stream for the ASA network protocol with a state machine. Each state object is
 * built with a reference to this engine and can move decoding on by setting CurrentState through
 * its internal setter. Callers pass bytes to Decode, then read NumberOfBytesToRead, DecodedObject
 * and State, all of which come from whichever state is active at that moment. The constructor and
 * Reset both restart at the header state, initialised with null. The engine also holds the text
 * encoding and the matching CharSize.
 */
using System.Text;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;
using NLog;

namespace Jalvorio.Net.ProtocolEngine
{
    /// <summary>
    ///     Decoder for the ASA network protocol.
    ///     Uses multiple states to decode headers, references, data, errors, messages, login and blobs.
    /// </summary>
    public class ProtocolEngine : IProtocolEngine
    {
        private Encoding m_Encoding;
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every state is created before CurrentState is set, so the header state can point at any
        /// of them. Decoding starts with one-byte characters in the configured non-Unicode code
        /// page.
        /// </summary>
        public ProtocolEngine(IMilanixDomainFactory factory, IRuntimeSettings settings)
        {
            RuntimeSettings = settings;
            DomainFactory = factory;
            HeaderState = new HeaderState(this);
            ReferenceState = new ReferenceState(this);
            DataState = new DataState(this);
            ErrorState = new ErrorState(this);
            MessageState = new MessageState(this);
            ReadyState = new ReadyState(this);
            LoginState = new LoginState(this);
            BlobHeaderState = new BlobHeaderState(this);
            BlobState = new BlobState(this);
            CharSize = 1;
            CurrentState = HeaderState;
            HeaderState.Initialize(null);
            m_Encoding = Encoding.GetEncoding(settings.NonUnicodeEncoding);
        }

        internal IProtocolState BlobHeaderState { get; }

        internal IProtocolState BlobState { get; }

        public IProtocolState CurrentState { get; internal set; }

        internal IProtocolState DataState { get; }

        internal IProtocolState ErrorState { get; }

        private IProtocolState HeaderState { get; }

        internal IProtocolState LoginState { get; }

        internal IProtocolState MessageState { get; }

        internal IProtocolState ReadyState { get; }

        internal IProtocolState ReferenceState { get; }

        public int CharSize { get; private set; }

        public IMilanixBase DecodedObject => CurrentState.DecodedObject;

        public IMilanixDomainFactory DomainFactory { get; set; }

        public Encoding Encoding
        {
            get => m_Encoding;
            // Changes are allowed only when moving to or from the configured non-Unicode code
            // page. For example, with 1252 configured, 1252 to Unicode (1200) succeeds and sets
            // CharSize to 2, while 1200 to 1201 is rejected and logged.
            set
            {
                if (m_Encoding.CodePage == value.CodePage)
                {
                    m_Logger.Trace($"Encoding unchanged: {m_Encoding.CodePage}");
                    return;
                }

                if (m_Encoding.CodePage == RuntimeSettings.NonUnicodeEncoding || value.CodePage == RuntimeSettings.NonUnicodeEncoding)
                {
                    m_Logger.Debug($"Encoding changed from {m_Encoding.CodePage} to {value.CodePage}");
                    m_Encoding = value;
                    // Only UTF-16 little- or big-endian counts as two bytes per character. Every
                    // other encoding, including UTF-8, gets 1.
                    if (m_Encoding.Equals(Encoding.Unicode) || m_Encoding.Equals(Encoding.BigEndianUnicode))
                        CharSize = 2;
                    else
                        CharSize = 1;

                    m_Logger.Debug($"Changed CharSize to {CharSize}");
                    return;
                }

                if (value.CodePage != RuntimeSettings.NonUnicodeEncoding)
                    m_Logger.Error(
                        $"Can't change encoding from {m_Encoding.CodePage} to {value.CodePage}, NonUnicodeEncoding={RuntimeSettings.NonUnicodeEncoding}");
            }
        }

        public int ErrorCount { get; internal set; }

        public ProtocolError LastFatalError { get; internal set; }

        public int NumberOfBytesToRead => CurrentState.NumberOfBytesToRead;

        public IRuntimeSettings RuntimeSettings { get; }

        public EngineState State => CurrentState.State;

        /// <summary>
        /// Returns whatever the active state's Decode returns, and that state may switch
        /// CurrentState along the way.
        /// </summary>
        public int Decode(byte[] buffer, int length)
        {
            return CurrentState.Decode(buffer, length);
        }

        /// <summary>
        /// Drops any partial decode by going back to the header state, the same way the constructor
        /// starts.
        /// </summary>
        public void Reset()
        {
            CurrentState = HeaderState;
            HeaderState.Initialize(null);
        }
    }
}
