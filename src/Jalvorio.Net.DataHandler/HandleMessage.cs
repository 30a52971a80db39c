using NLog;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// Stores a message telegram ('E') of a service in the Messages table.
    /// </summary>
    public class HandleMessage : IDataHandler
    {
        private readonly IDataEngine m_Engine;
        private readonly IInfrastructure m_Infrastructure;
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        public HandleMessage(IDataEngine engine, IInfrastructure infrastructure)
        {
            m_Engine = engine;
            m_Infrastructure = infrastructure;
        }

        public bool CanHandle(IMilanixBase data)
        {
            return data is IMilanixMessage;
        }

        /// <summary>
        /// The result of VerifyTimeStamp is ignored here, so every message is inserted. The insert
        /// count is only logged, and the method always returns true.
        /// </summary>
        public bool Handle(IMilanixBase data, IContextCollection contexts)
        {
            Validator.VerifyTimeStamp(data);
            var mto = ((IMilanixMessage)data).ToMto(m_Infrastructure.TransferFactory.GetMessageTransferObject());
            var count = m_Engine.DatabaseAdapter.GetDatabaseAdapterFactory().GetMessageAdapter().Insert(mto);
            m_Logger.Info($"{data.Context} Message {mto.Number} '{mto.Text?.Trim()}' stored with id {mto.Id} ({count})");
            return true;
        }
    }
}
