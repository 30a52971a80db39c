/*
 * Login message object with its header marked Login. The action, input and output quality,
 * priority and repeat mode are checked on assignment; a value outside its allowed set or range
 * throws ArgumentException and the previous value stays. ToString turns the action into a trace
 * label.
 */
using System;
using System.Globalization;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixLogin : MilanixBase, IMilanixLogin
    {
        private const string ValidAction = "CDIQV";
        private LoginAction m_Action;
        private OutputQuality m_OutputQuality;
        private InputQuality m_InputQuality;
        private int m_Prio;
        private RepeatInfo m_Repeat;

        public MilanixLogin()
            : this(null)
        {
        }

        public MilanixLogin(IMilanixHeader? header)
            : base(header)
        {
            // Strings start empty rather than null; Action and the quality fields keep their enum
            // defaults without passing through validation.
            CodePage = Info = LicenseKey = string.Empty;
            Header.Id = HeaderId.Login;
        }

        public LoginAction Action
        {
            get => m_Action;
            set
            {
                // The enum value cast to a character must be one of C, D, I, Q or V.
                if (ValidAction.Contains(((char)value).ToString(CultureInfo.InvariantCulture)))
                {
                    m_Action = value;
                    return;
                }

                throw new ArgumentException($"invalid action '{(char)value}'");
            }
        }

        public string Info { get; set; }


        public InputQuality InputQuality
        {
            get => m_InputQuality;
            set
            {
                const int maxValue = 3;
                const int minValue = 0;
                // The allowed range is 0 to 3 on the underlying integer, so a cast such as
                // (InputQuality)4 throws.
                if ((int)value < minValue || (int)value > maxValue)
                    throw new ArgumentException("invalid input quality '" + ((int)value).ToString() + "'");
                m_InputQuality = value;
            }
        }

        public string LicenseKey { get; set; }

        public OutputQuality OutputQuality
        {
            get => m_OutputQuality;
            set
            {
                const int maxValue = 2;
                const int minValue = 0;
                // Allowed range is 0 to 2, one less than input quality.
                if ((int)value < minValue || (int)value > maxValue)
                    throw new ArgumentException("invalid output quality '" + ((int)value).ToString() + "'");
                m_OutputQuality = value;
            }
        }

        public int Prio
        {
            get => m_Prio;
            set
            {
                const int maxValue = 9;
                const int minValue = 0;
                // Priority must lie between 0 and 9 inclusive; 10 or -1 throws.
                if (value < minValue || value > maxValue)
                    throw new ArgumentException("invalid prio '" + value + "'");
                m_Prio = value;
            }
        }

        public RepeatInfo Repeat
        {
            get => m_Repeat;
            set
            {
                const int maxValue = 2;
                const int minValue = 0;
                // Same 0 to 2 range as in MilanixReady.
                if ((int)value < minValue || (int)value > maxValue)
                    throw new ArgumentException("invalid Repeat '" + ((int)value).ToString() + "'");
                m_Repeat = value;
            }
        }

        /// <summary>
        /// The constructor does not set this, so it stays at default(DateTime) until assigned.
        /// </summary>
        public DateTime SincePointInTime { get; set; }

        public string CodePage { get; set; }

        public override string ToString()
        {
            string result;
            // Until Action is assigned, this switch reads the field's enum default; values without
            // a case get the question-mark label.
            switch (Action)
            {
                case LoginAction.Connect:
                    result = "LOGIN " + TraceKey;
                    break;
                case LoginAction.Disconnect:
                    result = "LOGOFF " + TraceKey;
                    break;
                case LoginAction.Identification:
                    result = "ANNOUNCE " + TraceKey;
                    break;
                case LoginAction.Query:
                    result = "Login QUERY " + TraceKey;
                    break;
                case LoginAction.Query2:
                    result = "Login QUERY2 " + TraceKey;
                    break;
                default:
                    result = "? Login ? " + TraceKey;
                    break;
            }

            return result;
        }
    }
}
