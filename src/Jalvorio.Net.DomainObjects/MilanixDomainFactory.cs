/*
 * Creates the domain objects behind their interfaces, each with defaults or with a copy of a given
 * header, and builds prefilled messages. GetMessage picks one of four private helpers by severity.
 * Each helper maps the number to a text resource, leaves the text empty for numbers it has no
 * entry for, and then stamps the severity and number onto the message. Only warnings 6 and 7 use
 * the param text.
 */
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class MilanixDomainFactory : IMilanixDomainFactory
    {
        public IMilanixBase GetBase()
        {
            return new MilanixBase();
        }

        public IMilanixBase GetBase(IMilanixHeader header)
        {
            return new MilanixBase(header);
        }

        public IMilanixBlob GetBlob()
        {
            return new MilanixBlob();
        }

        public IMilanixBlob GetBlob(IMilanixHeader header)
        {
            return new MilanixBlob(header);
        }

        public IMilanixData GetData()
        {
            return new MilanixData();
        }

        public IMilanixData GetData(IMilanixHeader header)
        {
            return new MilanixData(header);
        }

        public IMilanixHeader GetHeader()
        {
            return new MilanixHeader();
        }

        public IMilanixHeader GetHeader(IMilanixHeader header)
        {
            return new MilanixHeader(header);
        }

        public IMilanixLogin GetLogin()
        {
            return new MilanixLogin();
        }

        public IMilanixLogin GetLogin(IMilanixHeader header)
        {
            return new MilanixLogin(header);
        }

        public IMilanixMessage GetMessage()
        {
            return new MilanixMessage();
        }

        /// <summary>
        /// A number of zero or less, or a severity outside the four cases, returns a plain message
        /// with empty text, severity Message and number 0. For example, (2, Error) has no Error2
        /// entry, so it yields empty text with severity Error and number 2.
        /// </summary>
        public IMilanixMessage GetMessage(int messageNumber, MessageSeverity severity, string param = "")
        {
            IMilanixMessage result = new MilanixMessage();
            if (messageNumber > 0)
                switch (severity)
                {
                    case MessageSeverity.Message:
                        AddMessage(messageNumber, result, param);
                        break;
                    case MessageSeverity.Warning:
                        AddWarning(messageNumber, result, param);
                        break;
                    case MessageSeverity.Error:
                        AddError(messageNumber, result, param);
                        break;
                    case MessageSeverity.Fatal:
                        AddFatalError(messageNumber, result, param);
                        break;
                }

            return result;
        }

        public IMilanixMessage GetMessage(IMilanixHeader header)
        {
            return new MilanixMessage(header);
        }

        public IMilanixReady GetReady()
        {
            return new MilanixReady();
        }

        public IMilanixReady GetReady(IMilanixHeader header)
        {
            return new MilanixReady(header);
        }

        public IJalvorioInternalData GetJalvorioInternalData(string? ipAddress, string? guid, string hostName, bool ourInstance)
        {
            // The guid may be null; the constructor then generates a new one.
            return new JalvorioInternalData(ipAddress, guid, hostName, ourInstance);
        }

        private static void AddError(int number, IMilanixMessage message, string param)
        {
            // Unlisted numbers, including 2, leave the text empty, but the message still gets
            // Error severity and the number.
            var text = string.Empty;
            switch (number)
            {
                case 1:
                    text = Properties.TextResource.Error1;
                    break;
                case 3:
                    text = Properties.TextResource.Error3;
                    break;
                case 4:
                    text = Properties.TextResource.Error4;
                    break;
                case 5:
                    text = Properties.TextResource.Error5;
                    break;
                case 6:
                    text = Properties.TextResource.Error6;
                    break;
                case 7:
                    text = Properties.TextResource.Error7;
                    break;
                case 8:
                    text = Properties.TextResource.Error8;
                    break;
            }

            message.Message = text;
            message.Severity = MessageSeverity.Error;
            message.Number = number;
        }

        private static void AddFatalError(int number, IMilanixMessage message, string param)
        {
            // Numbers 1 to 7 have texts; any other number leaves the text empty.
            var text = string.Empty;
            switch (number)
            {
                case 1:
                    text = Properties.TextResource.Fatal1;
                    break;
                case 2:
                    text = Properties.TextResource.Fatal2;
                    break;
                case 3:
                    text = Properties.TextResource.Fatal3;
                    break;
                case 4:
                    text = Properties.TextResource.Fatal4;
                    break;
                case 5:
                    text = Properties.TextResource.Fatal5;
                    break;
                case 6:
                    text = Properties.TextResource.Fatal6;
                    break;
                case 7:
                    text = Properties.TextResource.Fatal7;
                    break;
            }

            message.Message = text;
            message.Severity = MessageSeverity.Fatal;
            message.Number = number;
        }

        private static void AddMessage(int number, IMilanixMessage message, string param)
        {
            // Only numbers 1 and 2 have texts.
            var text = string.Empty;
            switch (number)
            {
                case 1:
                    text = Properties.TextResource.Message1;
                    break;
                case 2:
                    text = Properties.TextResource.Message2;
                    break;
            }

            message.Message = text;
            message.Severity = MessageSeverity.Message;
            message.Number = number;
        }

        private static void AddWarning(int number, IMilanixMessage message, string param)
        {
            // Only numbers 4 to 7 have texts; param is ignored for 4 and 5.
            var text = string.Empty;
            switch (number)
            {
                case 4:
                    text = Properties.TextResource.Warning4;
                    break;
                case 5:
                    text = Properties.TextResource.Warning5;
                    break;
                case 6:
                    // The resource is used as a composite format string with param as its single
                    // argument.
                    text = string.Format(Properties.TextResource.Warning6, param);
                    break;
                case 7:
                    text = string.Format(Properties.TextResource.Warning7, param);
                    break;
            }

            message.Message = text;
            message.Severity = MessageSeverity.Warning;
            message.Number = number;
        }
    }
}
