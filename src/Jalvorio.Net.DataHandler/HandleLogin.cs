using System;
using System.Net.Sockets;
using NLog;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// Login and logout of a service (config queries by login are taken before by HandleConfigQuery).
    /// </summary>
    public class HandleLogin : IDataHandler
    {
        private readonly IDataEngine m_Engine;
        private readonly IInfrastructure m_Infrastructure;
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        public HandleLogin(IDataEngine engine, IInfrastructure infrastructure)
        {
            m_Engine = engine;
            m_Infrastructure = infrastructure;
        }

        public bool CanHandle(IMilanixBase data)
        {
            return data is IMilanixLogin;
        }

        /// <summary>
        /// Always returns true. A logout only acts if this context is the one registered for the
        /// service. A login refuses blocked DIds and replaces any older connection of the same
        /// service.
        /// </summary>
        public bool Handle(IMilanixBase data, IContextCollection contexts)
        {
            var login = (IMilanixLogin)data;
            var context = login.Context!;

            if (login.Action == LoginAction.Logout)
            {
                // a dummy logout of a connection that a newer login replaced finds the newer context: nothing to do
                if (Validator.CheckExactServiceExists(login, contexts) != context)
                {
                    m_Logger.Debug($"{context} Logout of {login.TraceKey} ignored, service not logged in");
                    return true;
                }

                context.State = ServiceState.Disconnected;
                context.TimeOfLastLogout = DateTime.Now;
                SaveContext(context);
                m_Logger.Info($"{context} Logout ({login.Info.Trim()})");
                ServiceNotification.SendNotification(m_Engine.MilanixAdapter, contexts, context, false, m_Infrastructure.TransferFactory);
                m_Infrastructure.OnUpdateServices();
                return true;
            }

            // A blocked DId gets state Inactive and its socket shut down, but the context is
            // neither updated in the collection nor saved.
            if (m_Engine.InvalidDIdHandler.IsInvalidForLogin(login.Header.DId))
            {
                m_Logger.Warn($"{context} Login of blocked DId '{login.Header.DId}' refused");
                context.State = ServiceState.Inactive;
                CloseConnection(context);
                return true;
            }

            var known = Validator.CheckDuplicateServiceExists(login, contexts);
            if (known != null && known != context)
            {
                // With the same KeyUc, the new context takes over the older one's last sent record
                // id and time, so it carries on from that position instead of starting over.
                if (known.KeyUc == context.KeyUc)
                {
                    context.IdOfLastRecordSent = known.IdOfLastRecordSent;
                    context.TimeOfLastRecordSent = known.TimeOfLastRecordSent;
                }

                // only one connection at a time: the older one is closed
                if (known.Socket != null && known.Socket != context.Socket)
                {
                    m_Logger.Warn($"{context} Login replaces connection of {known}");
                    CloseConnection(known);
                }
            }

            // These fields are set before ReadyLogic.SetState, contexts.Update and SaveContext, so
            // all three see the new login values.
            context.Version = login.Header.Version;
            context.DPrio = login.Prio;
            context.InputQuality = (int)login.InputQuality;
            context.OutputQuality = (int)login.OutputQuality;
            context.Description = login.Info.Trim();
            context.TimeOfLastLogin = DateTime.Now;
            new ReadyLogic(m_Engine, m_Infrastructure).SetState(login);

            contexts.Update(context);
            SaveContext(context);
            m_Logger.Info($"{context} Login, Prio={context.DPrio}, DoQual={context.OutputQuality}, DiQual={context.InputQuality}, Repeat={login.Repeat}");
            ServiceNotification.SendNotification(m_Engine.MilanixAdapter, contexts, context, true, m_Infrastructure.TransferFactory);
            m_Infrastructure.OnUpdateServices();
            return true;
        }

        /// <summary>
        /// Only shuts the socket down and never closes it. A failure, typically on an already
        /// closed socket, is logged at debug level and swallowed.
        /// </summary>
        private void CloseConnection(IServiceContext context)
        {
            try
            {
                // the portal sees the connection end and closes the context
                context.Socket?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                m_Logger.Debug($"{context} Connection already closed: {e.Message}");
            }
        }

        /// <summary>
        /// Upsert: any affected row count other than exactly 1, including 0, leads to an Insert of
        /// the same context.
        /// </summary>
        private void SaveContext(IServiceContext context)
        {
            var adapter = m_Engine.DatabaseAdapter.GetDatabaseAdapterFactory().GetContextAdapter();
            if (adapter.Update(context) != 1)
            {
                adapter.Insert(context);
            }
        }
    }
}
