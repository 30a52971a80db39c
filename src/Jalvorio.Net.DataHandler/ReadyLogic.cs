/*
 * Handles a ready message from a connected service by deciding what, if anything, to send it next.
 * Process first defers the ready while an earlier send buffer is still pending. It then lets the
 * context receive again and applies the requested repeat mode through SetState. Next it resumes an
 * unfinished blob or queued items, and only then walks the database for the next header record,
 * pairs it with its data record and filters it by priority and quality. ServiceNotification
 * separately queues login and logout notices for notification services and sends them at once
 * where the recipient can receive.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;
using NLog;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// Ready handler that owns its own DatabaseLogic for reading header and data records, while
    /// direct header and context updates go through the engine's adapter factory.
    /// </summary>
    public class ReadyLogic : IDataHandler
    {
        private readonly DatabaseLogic m_DbOperations;
        private readonly ILogger       m_Logger = LogManager.GetCurrentClassLogger();
        private readonly IDataEngine  m_Engine;
        private readonly IInfrastructure m_Infrastructure;

        public ReadyLogic(IDataEngine engine, IInfrastructure infrastructure)
        {
            m_Engine         = engine;
            m_Infrastructure = infrastructure;
            // Built once per handler, so engine.DatabaseAdapter must already be set when the
            // handler is constructed.
            m_DbOperations   = new DatabaseLogic(engine.DatabaseAdapter.GetDatabaseAdapterFactory(), infrastructure);
        }

        public bool CanHandle(IMilanixBase data)
        {
            return data is IMilanixReady;
        }

        /// <summary>
        /// The context collection is ignored; all work is done in Process.
        /// </summary>
        public bool Handle(IMilanixBase data, IContextCollection contexts)
        {
            return Process(data);
        }

        /// <summary>
        /// Returns false when the context is missing or the ready is deferred by CheckUnsentData,
        /// and true otherwise, even when nothing was sent.
        /// </summary>
        public bool Process(IMilanixBase baseData)
        {
            if (baseData.Context == null)
            {
                m_Logger.Error($"Context missing for {baseData}");
                return false;
            }

            var context = baseData.Context;
            if (context != null && context.State == ServiceState.Disconnected && context.Socket == null)
            {
                m_Logger.Debug($"{baseData.Context}: **** Service {baseData} is no longer connected ****");
            }

            // While the earlier buffer is pending, the ready is dropped without setting CanReceive
            // or TimeOfLastReady, so the service must send another ready later.
            if (CheckUnsentData(baseData))
            {
                m_Infrastructure.OnUpdateServices();
                return false;
            }

            // Allow service to receive again
            baseData.Context.CanReceive     = true;
            // This is stamped only after the unsent-data check passes, so a deferred ready leaves
            // the previous time in place.
            baseData.Context.TimeOfLastReady = DateTime.Now;

            // What does the service wants us to do with the id next
            SetState(baseData);

            // finish sending the last blob first
            if (CheckUnsentBlobData(baseData.Context))
            {
                // An unfinished blob comes before both the send queue and new records, and no
                // database search is made on this ready.
                m_Infrastructure.OnUpdateServices();
                return true;
            }

            // Check for queued data: only checks if send queue is empty and starts it...
            if (CheckQueuedData(baseData.Context))
            {
                m_Infrastructure.OnUpdateServices();
                return true;
            }

            // Live stream services never read records from the database: they go straight to
            // Waiting, and their context is not saved.
            if (!baseData.Context.DId.IsLiveStreamService())
            {
                // SetState may have just changed the state: AllFlagged gives Waiting, so no search
                // is made; SinceCorruptedData, or JustDelivered on a login, gives Connected.
                if (baseData.Context.State == ServiceState.Connected)
                {
                    // Search for new record
                    IHeaderTransferObject hto;
                    // Fetches headers until one is actually sent or none remain. A header whose
                    // data was deleted in GetMatchingDataRecord, or one rejected by
                    // TransmitRecord, leads to the next fetch. TransmitRecord sets
                    // IdOfLastRecordSent even when it sends nothing.
                    do
                    {
                        hto = m_DbOperations.GetNextHeaderRecord(baseData);
                        if (hto == null)
                        {
                            // With no header left the service waits, and later readies skip the
                            // search until SetState sets Connected again.
                            baseData.Context.State = ServiceState.Waiting;
                            break;
                        }

                        // The context's string form is used only as a prefix for log lines.
                        var infoData      = baseData.Context.ToString();
                        var dataTransferObject = GetMatchingDataRecord(infoData, hto);
                        if (dataTransferObject != null)
                        {
                            var sent = TransmitRecord(baseData.Context, hto, dataTransferObject);
                            if (sent)
                            {
                                break;
                            }
                        }
                    } while (hto != null);
                }

                // save new values
                SaveContext(baseData.Context);
            }
            else
            {
                baseData.Context.State = ServiceState.Waiting;
            }

            // Raised on every completed path, whether or not a record was sent.
            m_Infrastructure.OnUpdateServices();

            return true;
        }

        /// <summary>
        /// Reads Repeat from a ready or a login; any other message type returns without changes.
        /// AllFlagged sets Waiting and moves IdOfLastRecordSent to the engine's current id, so
        /// records up to that id are not searched. SinceCorruptedData lets DatabaseLogic set the id
        /// and sets Connected. JustDelivered changes the state only for a login.
        /// </summary>
        public void SetState(IMilanixBase baseData)
        {
            RepeatInfo repeat;
            if (baseData is IMilanixReady ready)
            {
                repeat = ready.Repeat;
            }
            else
            {
                if(baseData is IMilanixLogin login)
                {
                    repeat = login.Repeat;
                }
                else
                {
                    return;
                }
            }

            // This check comes after the type test, so a message that is neither a ready nor a
            // login returns without logging.
            if (baseData.Context == null)
            {
                m_Logger.Error("Context missing for " + baseData.TraceKey);
                return;
            }

            switch (repeat)
            {
                case RepeatInfo.AllFlagged:
                    baseData.Context.State             = ServiceState.Waiting;
                    baseData.Context.IdOfLastRecordSent = m_Engine.GetCurrentId();
                    break;
                case RepeatInfo.JustDelivered:
                    if (baseData is IMilanixLogin)
                    {
                        baseData.Context.State = ServiceState.Connected;
                    }

                    break;
                case RepeatInfo.SinceCorruptedData:
                    m_DbOperations.SetIdOfLastRecordSent(baseData);
                    baseData.Context.State = ServiceState.Connected;
                    break;
                default:
                    // Any RepeatInfo value not listed above ends processing with an exception,
                    // before the log line.
                    throw new ArgumentOutOfRangeException();
            }

            m_Logger.Debug($"{baseData.Context} Ready, Repeat={repeat}");
        }

        /// <summary>
        /// A non-empty SendQueue is handed to the adapter to send, and true tells Process to stop
        /// before searching the database.
        /// </summary>
        private bool CheckQueuedData(IServiceContext context)
        {
            var count = context.SendQueue.Count;
            if (count > 0)
            {
                m_Logger.Debug($"{context} CheckQueuedData: Sending queued data, {count} item(s) in queue");
                m_Engine.MilanixAdapter.Send(context);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A non-null SendBlobBuffer means a blob is only partly sent; Send is called again to
        /// continue it.
        /// </summary>
        private bool CheckUnsentBlobData(IServiceContext context)
        {
            if (context.SendBlobBuffer != null)
            {
                m_Logger.Debug($"{context} CheckUnsentBlobData: Blob send in progress, {context.SendBlobBytesStillToTransmit} Bytes outstanding...");
                m_Engine.MilanixAdapter.Send(context);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each ready that arrives while SendBuffer is still set waits 15 ms, increments ReadyCount
        /// and returns true. The log level rises with the count: 0–4 Debug, 5–9 Info, 10–14 Warn,
        /// 15–29 Error. At 30 the buffer is dropped, the count is reset and false is returned, so
        /// that ready is processed normally.
        /// </summary>
        private bool CheckUnsentData(IMilanixBase baseData)
        {
            if (baseData.Context?.SendBuffer != null)
            {
                // still sending data...
                if (baseData.Context.ReadyCount < 5)
                {
                    m_Logger.Debug($"{baseData.Context} CheckUnsentData: Send still in progress for {baseData.TraceKey}, ready count {baseData.Context.ReadyCount}, ready delayed...");
                }
                else if (baseData.Context.ReadyCount < 10)
                {
                    m_Logger.Info($"{baseData.Context} CheckUnsentData: Send still in progress for {baseData.TraceKey}, ready count {baseData.Context.ReadyCount}, ready still delayed...");
                }
                else if (baseData.Context.ReadyCount < 15)
                {
                    m_Logger.Warn($"{baseData.Context} CheckUnsentData: Send still in progress for {baseData.TraceKey}, ready count {baseData.Context.ReadyCount}, ready still delayed...");
                }
                else if (baseData.Context.ReadyCount < 30)
                {
                    m_Logger.Error($"{baseData.Context} CheckUnsentData: Send still in progress for {baseData.TraceKey}, ready count {baseData.Context.ReadyCount}, ready still delayed...");
                }
                else
                {
                    m_Logger.Fatal($"{baseData.Context} CheckUnsentData: Send still in progress for {baseData.TraceKey}, ready count {baseData.Context.ReadyCount}, send buffer cleared!");
                    baseData.Context.ReadyCount = 0;
                    baseData.Context.SendBuffer = null;
                    return false;
                }

                Thread.Sleep(15);
                baseData.Context.ReadyCount++;
                return true;
            }

            // With a null context, ?. yields a null count and the comparison is false.
            if (baseData.Context?.ReadyCount > 0)
            {
                if (baseData.Context.ReadyCount > 1)
                {
                    m_Logger.Info($"{baseData.Context} CheckUnsentData: Ready for {baseData.TraceKey} processed after {baseData.Context.ReadyCount} delays");
                }
                else
                {
                    m_Logger.Debug($"{baseData.Context} CheckUnsentData: Ready for {baseData.TraceKey} processed after {baseData.Context.ReadyCount} delay");
                }

                // The count is reset once the buffer is empty, so the next stall starts its
                // escalation again at Debug level.
                baseData.Context.ReadyCount = 0;
            }

            return false;
        }

        /// <summary>
        /// If the database holds a data record, the header's DataId is synced to it. Otherwise an
        /// IsPresentInformation header is turned into a DTO built from the header and gets its
        /// query flag set. A Blob header is also turned into a DTO, with no data. Any other header
        /// is deleted and null is returned, so the caller fetches the next header.
        /// </summary>
        private IDataTransferObject GetMatchingDataRecord(string info, IHeaderTransferObject hto)
        {
            m_Logger.Trace($"{info} GetMatchingDataRecord for {hto.Id}");
            var dataTransferObject = m_DbOperations.GetDataRecord(hto);
            if (dataTransferObject != null)
            {
                UpdateHeaderFromDto(info, hto, dataTransferObject);
            }
            else if (hto.Operation == Operation.IsPresentInformation)
            {
                dataTransferObject = hto.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject());
                var count = m_DbOperations.UpdateHeaderQueryFlag(hto);
                m_Logger.Debug($"{info} GetMatchingDataRecord: Header [O=Q] set query flag ({count})");
            }
            else if (hto.Operation == Operation.Blob)
            {
                dataTransferObject = hto.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject());
                m_Logger.Debug(info + " GetMatchingDataRecord: Header [O=D] without data kept");
            }
            else
            {
                var count = m_Engine.DatabaseAdapter.GetDatabaseAdapterFactory().GetHeaderAdapter().Delete(hto.Id);
                m_Logger.Debug($"{info} GetMatchingDataRecord: Header without data deleted ({count})");
            }

            // A logged id of 0 means no record was found.
            m_Logger.Debug($"{info} GetMatchingDataRecord: found {dataTransferObject?.Id ?? 0}");
            return dataTransferObject;
        }

        /// <summary>
        /// Before writing, an empty Description is replaced with a placeholder. In that case, a
        /// login time before the year 2000, such as an unset DateTime, is also set to now. The
        /// update is expected to affect exactly one row; any other count is only logged.
        /// </summary>
        private void SaveContext(IServiceContext context)
        {
            if (string.IsNullOrEmpty(context.Description))
            {
                m_Logger.Warn($"{context} SaveContext: Context.Description not set (login missing?)");
                context.Description = "<missing>";
                if(context.TimeOfLastLogin < new DateTime(2000, 1, 1))
                {
                    m_Logger.Warn($"{context} SaveContext: Context.TimeOfLastLogin is not set (login missing?)");
                    context.TimeOfLastLogin = DateTime.Now;
                }
            }
            var count = m_Engine.DatabaseAdapter.GetDatabaseAdapterFactory().GetContextAdapter().Update(context);
            if (count != 1)
            {
                m_Logger.Error($"{context} SaveContext: Context update in data base failed ({count})");
            }

            m_Logger.Trace($"{context} SaveContext: Updated to id {context.IdOfLastRecordSent}");
        }

        /// <summary>
        ///     Transmit data record to service
        /// </summary>
        /// <param name="context">service to transfer data to</param>
        /// <param name="hto">header with information about data</param>
        /// <param name="dto">transfer information if data is to be sent</param>
        private bool TransmitRecord(IServiceContext context, IHeaderTransferObject hto, IDataTransferObject dto)
        {
            // might not want to send anything, update data base for next try with last candidate record
            context.IdOfLastRecordSent = hto.Id;
            context.TimeOfLastRecordSent = DateTime.Now;
            // MinPrio 9 always passes; otherwise the header's MinPrio must be at least the
            // context's DPrio. For example, with DPrio 3 a header with MinPrio 5 is sent and one
            // with MinPrio 2 is skipped.
            if (hto.MinPrio == 9 || hto.MinPrio >= context.DPrio)
            {
                // IsPresentInformation records need InputQuality of at least 2 or OutputQuality
                // exactly 2. Every other operation needs InputQuality above 0.
                if ((dto.Operation == Operation.IsPresentInformation && (context.InputQuality >= 2 || context.OutputQuality == 2)) ||
                    (dto.Operation != Operation.IsPresentInformation && context.InputQuality > 0))
                {
                    m_Engine.MilanixAdapter.Send(context, dto);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The header row is written only when its DataId differs from the data record's id; a
        /// failed update is logged and not retried.
        /// </summary>
        private void UpdateHeaderFromDto(string info, IHeaderTransferObject hto, IDataTransferObject dto)
        {
            if (hto.DataId != dto.Id)
            {
                m_Logger.Debug($"{info} UpdateHeaderFromDto {hto.DataId} to {dto.Id}");
                hto.DataId = dto.Id;
                if (m_Engine.DatabaseAdapter.GetDatabaseAdapterFactory().GetHeaderAdapter().Update(hto) != 1)
                {
                    m_Logger.Error($"{info} Service HTO update in data base failed for id {hto.Id}");
                }
            }
        }
    }

    public static class ServiceNotification
    {
        /// <summary>
        /// Send notification about login/logout of service to all notification services that are connected or waiting.
        /// </summary>
        /// <param name="adapter">Milanix adapter</param>
        /// <param name="contexts">All contexts</param>
        /// <param name="loginContext">Context with the login/logout</param>
        /// <param name="login">True if login, false if logout </param>
        /// <param name="transferFactory">transfer factory for generating a data transfer object</param>
        /// <returns>Number of other services notified</returns>
        public static int SendNotification(IMilanixAdapter adapter, IContextCollection contexts, IServiceContext loginContext, bool login, ITransferFactory transferFactory)
        {
            // The payload is "+" for a login or "-" for a logout, followed by the login context's
            // KeyUc.
            var data = $"{(login ? "+" : "-")}{loginContext.KeyUc}";
            var otherServices = contexts.ToImmutableArray();
            var notifiedCount = 0;
            foreach (var otherService in otherServices)
            {
                // Only notification services in Connected or Waiting state are counted and sent
                // the notice.
                if (otherService.DId.IsNotificationService() && otherService.State is ServiceState.Connected or ServiceState.Waiting)
                {
                    // A fresh DTO is made for each recipient, because Version is set per
                    // recipient.
                    var notifMessage = CreateNotifyMessage(data, transferFactory.GetDataTransferObject());
                    notifMessage.Version = otherService.Version;
                    otherService.SendQueue.Enqueue(notifMessage);
                    // If the recipient cannot receive now, the notice stays queued;
                    // CheckQueuedData sends it on that service's next ready.
                    if (otherService.CanReceive)
                    {
                        adapter.Send(otherService);
                    }

                    notifiedCount++;
                }
            }
            return notifiedCount;
        }

        /// <summary>
        /// Fills every field with fixed values; only Data and DataLength depend on the payload.
        /// </summary>
        private static IDataTransferObject CreateNotifyMessage(string data, IDataTransferObject dto)
        {
            dto.DId                 = "NETMN_NTFY";
            dto.DLoc                = "Jalvorio.Net";
            dto.CustomerNumber      = string.Empty;
            dto.Operation           = Operation.Notification;
            dto.Position            = 0;
            dto.OrderNumber         = string.Empty;
            dto.ReferenceId         = ReferenceId.Default;
            dto.Result              = string.Empty;
            dto.VehicleIdentification  = string.Empty;
            dto.VehicleKba          = string.Empty;
            dto.VehicleRegistration = string.Empty;
            dto.Data                = data;
            dto.DataLength          = data.Length;
            dto.DataType            = DataType.String;
            return dto;
        }

    }
}
