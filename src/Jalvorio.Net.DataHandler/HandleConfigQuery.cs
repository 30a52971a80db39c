using System;
using NLog;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.DataHandler
{
    /// <summary>
    /// Answers configuration queries that arrive either as login objects under a query header or as
    /// data objects under a data header.
    /// </summary>
    public class HandleConfigQuery : IDataHandler
    {
        private readonly IInfrastructure m_Infrastructure;
        private readonly IDataEngine m_Engine;
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="engine">The data engine</param>
        /// <param name="infrastructure">The infrastructure</param>
        public HandleConfigQuery(IDataEngine engine, IInfrastructure infrastructure)
        {
            m_Engine = engine;
            m_Infrastructure = infrastructure;
        }

        /// <summary>
        /// Determines if this data handler can process the incoming data
        /// </summary>
        /// <param name="data">The incoming data to examine</param>
        /// <returns>TRUE if this handler can process the data, otherwise FALSE</returns>
        public bool CanHandle(IMilanixBase data)
        {
            // The two header checks are independent, and any other header id leaves this false. A
            // header whose object has the wrong type is logged and also yields false.
            bool canHandle = false;

            // Any milanix data with a query header
            if (data.Header.Id == HeaderId.Query)
            {
                // Contained data should be a login object
                if (data is IMilanixLogin login)
                {
                    canHandle = login.Action == LoginAction.QueryAllConfig ||
                        login.Action == LoginAction.QueryActiveConfig; // Supported login references
                }
                else
                {
                    m_Logger.Error($"Object header is {data.Header.Id}, but object is not MilanixLogin {data}");
                }
            }

            // Any milanix data with a data header
            if (data.Header.Id == HeaderId.Data)
            {
                // Contained data should be a data object
                if (data is not IMilanixData dataObj)
                {
                    m_Logger.Error($"Object header is {data.Header.Id}, but object is not IMilanixData {data}");
                }
                else
                {
                    canHandle = dataObj.Reference.Id == ReferenceId.QueryConfig ||
                        dataObj.Reference.Id == ReferenceId.QueryActive; // Supported data references
                }
            }

            return canHandle;
        }

        /// <summary>
        /// Handles incoming data and performs necessary actions
        /// </summary>
        /// <param name="baseData">The incoming data to process</param>
        /// <param name="contexts">The list of services</param>
        /// <returns>TRUE if the data was successfully processed, otherwise FALSE</returns>
        public bool Handle(IMilanixBase baseData, IContextCollection contexts)
        {
            // The reply is queued on the requester's context, so a missing context is rejected
            // before any validation.
            if (baseData.Context == null)
            {
                throw new ArgumentNullException(nameof(baseData), "milanix data object is null or has no context");
            }

            // Verify timestamp
            Validator.VerifyTimeStamp(baseData);

            if (baseData is IMilanixData data)
            {
                if (Validator.ReferenceIsNotValid(data, m_Engine, m_Infrastructure) ||
                    Validator.OperationIsNotValid(data, m_Engine, m_Infrastructure))
                {
                    // Every path of Handle returns true, including rejected and unrecognised
                    // input; problems surface only in the log or as exceptions.
                    return true;
                }

                if (data.Reference.Id == ReferenceId.QueryConfig ||
                    data.Reference.Id == ReferenceId.QueryActive) // Supported data references
                {
                    m_Logger.Debug($"{baseData.Context} Handle query for '{data.Reference.Id}' received from data");
                    var dto = data.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject());
                    RequestForConfig(dto, data.Context, contexts, data.Reference.Id == ReferenceId.QueryActive);
                    return true;
                }
            }

            if (baseData is IMilanixLogin login)
            {
                if (login.Action == LoginAction.QueryAllConfig || login.Action == LoginAction.QueryActiveConfig)
                {
                    // Supported login references
                    m_Logger.Debug($"{baseData.Context} Handlequery for '{login.Action}' received from login");
                    // A login carries only a header, so the reference and operation the data path
                    // takes from the object are set here.
                    var dto = login.Header.ToDto(m_Infrastructure.TransferFactory.GetDataTransferObject());
                    // QueryAllConfig maps to QueryConfig, and QueryActiveConfig maps to
                    // QueryActive.
                    dto.ReferenceId = login.Action == LoginAction.QueryAllConfig
                        ? ReferenceId.QueryConfig
                        : ReferenceId.QueryActive;
                    dto.Operation = Operation.Execute;
                    RequestForConfig(dto, login.Context, contexts, login.Action == LoginAction.QueryActiveConfig);
                    return true;
                }
            }

            m_Logger.Error($"{baseData.Context} Invalid data to handle, no config query found");
            return true;
        }

        /// <summary>
        /// Requests for Configures
        /// </summary>
        /// <param name="dto">Data transfer object to reuse</param>
        /// <param name="context">Requester context</param>
        /// <param name="contexts">Service contexts</param>
        /// <param name="onlyActive">Should only send the currently active configurations?</param>
        private void RequestForConfig(IDataTransferObject dto, IServiceContext context, IContextCollection contexts, bool onlyActive)
        {
            // The blob is built in the requester's encoding, and onlyActive limits it to the
            // currently active configurations.
            dto.BlobData = ConfigQuery.CreateConfigQuery(context.Encoding, contexts, onlyActive);
            dto.DataType = DataType.ConfigQuery;
            // The DTO may be reused, so the position is reset to read the new blob from its start.
            dto.Position = 0;
            m_Logger.Trace($"{context} Created blob with {dto.BlobData.Length} bytes");
            // Always queued; sending is only triggered now when the context can receive, otherwise
            // the DTO stays in the queue.
            context.SendQueue.Enqueue(dto);
            if (context.CanReceive)
            {
                m_Engine.MilanixAdapter.Send(context);
            }
        }

    }

}
