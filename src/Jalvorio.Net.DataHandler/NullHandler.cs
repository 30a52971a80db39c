using NLog;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// The last handler of the data engine: takes every telegram that no other handler takes and logs it.
    /// </summary>
    public class NullHandler : IDataHandler
    {
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Accepts every telegram, so any handler checked after this one is never reached; it must
        /// stay last.
        /// </summary>
        public bool CanHandle(IMilanixBase data)
        {
            return true;
        }

        /// <summary>
        /// Reports the telegram as handled after the warning; nothing is sent or stored.
        /// </summary>
        public bool Handle(IMilanixBase data, IContextCollection contexts)
        {
            m_Logger.Warn($"{data.Context} No handler for {data} [{data.Header.Id}], ignored");
            return true;
        }
    }
}
