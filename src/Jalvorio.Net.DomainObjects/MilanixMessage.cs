/*
 * Message object carrying a text, a number and a severity; its header is marked Message, and every
 * severity assignment is checked against the allowed codes.
 */
using System;
using System.Globalization;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixMessage : MilanixBase, IMilanixMessage
    {
        private MessageSeverity m_Severity;
        /// <summary>
        /// The severity enum cast to char must be one of these digits or letters.
        /// </summary>
        private const string ValidSeverity = "123456789MWEF";

        public MilanixMessage()
            : this(null)
        {
        }

        public MilanixMessage(IMilanixHeader? header)
            : base(header)
        {
            Message = string.Empty;
            Header.Id = HeaderId.Message;
            // Goes through the validating setter; Number stays 0 until set, as the factory helpers
            // do.
            Severity = MessageSeverity.Message;
        }

        public string Message { get; set; }

        public int Number { get; set; }

        public MessageSeverity Severity
        {
            get => m_Severity;
            set
            {
                if (ValidSeverity.Contains(((char)value).ToString(CultureInfo.InvariantCulture)))
                {
                    m_Severity = value;
                    return;
                }

                throw new ArgumentException($@"invalid severity '{(char)value}'");
            }
        }

        public override string ToString()
        {
            return "MESSAGE " + TraceKey;
        }
    }
}
