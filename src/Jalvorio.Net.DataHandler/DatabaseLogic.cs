/*
 * Stores and retrieves message records through two database adapters: one for data records, which
 * hold the message content, and one for header records, which queue data for delivery to receiving
 * services. SaveToData and SaveToHeader are called with the same id, so a header's DataId points
 * at its data record; GetDataRecord later follows that link. SetIdOfLastRecordSent writes a
 * starting position into the service context, and GetNextHeaderRecord reads that position to fetch
 * the next header. ComplementReference fills blank reference fields from stored data, and
 * UpdateHeaderQueryFlag marks query headers as handled.
 */
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using NLog;

namespace Jalvorio.Net.DataHandler
{
    public class DatabaseLogic
    {
        private static readonly ILogger s_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both adapters and the transfer factory are obtained once, in the constructor, and are
        /// shared by every method.
        /// </summary>
        private readonly IDbDataAdapter m_DataAdapter;
        private readonly ITransferFactory m_TransferFactory;

        private readonly IDbHeaderAdapter m_HeaderAdapter;


        public DatabaseLogic(IDatabaseAdapterFactory databaseAdapterFactory
            , IInfrastructure infrastructure)
        {
            m_DataAdapter = databaseAdapterFactory.GetDataAdapter();
            m_HeaderAdapter = databaseAdapterFactory.GetHeaderAdapter();
            m_TransferFactory = infrastructure.TransferFactory;
        }

        public void ComplementReference(IMilanixData data)
        {
            // Returns without a database lookup when NeedsNoComplement reports that the reference
            // id is already sufficient.
            if (NeedsNoComplement(data))
            {
                return;
            }

            s_Logger.Debug($"{data.Context} ComplementReference for {data.Reference.Id}");
            // A null result leaves the reference unchanged. Otherwise, only non-blank values from
            // the result are copied, so existing values are never overwritten with blanks. Note
            // the name mapping: VehicleRegistration goes to LicensePlate, VehicleKba to KbaNumber,
            // and VehicleIdentification to IdentificationNumber.
            var dto = m_DataAdapter.ComplementReference(data.Reference);
            if (dto != null)
            {
                if (dto.CustomerNumber.IsNotNullOrBlank())
                {
                    data.Reference.CustomerNumber = dto.CustomerNumber;
                    s_Logger.Debug($"{data.Context} added customer number {dto.CustomerNumber}");
                }

                if (dto.OrderNumber.IsNotNullOrBlank())
                {
                    data.Reference.OrderNumber = dto.OrderNumber;
                    s_Logger.Debug($"{data.Context} added order number {dto.OrderNumber}");
                }

                if (dto.VehicleRegistration.IsNotNullOrBlank())
                {
                    data.Reference.LicensePlate = dto.VehicleRegistration;
                    s_Logger.Debug($"{data.Context} added license plate {dto.VehicleRegistration}");
                }

                if (dto.VehicleKba.IsNotNullOrBlank())
                {
                    data.Reference.KbaNumber = dto.VehicleKba;
                    s_Logger.Debug($"{data.Context} added KBA {dto.VehicleKba}");
                }

                if (dto.VehicleIdentification.IsNotNullOrBlank())
                {
                    data.Reference.IdentificationNumber = dto.VehicleIdentification;
                    s_Logger.Debug($"{data.Context} added VIN {dto.VehicleIdentification}");
                }
            }
        }

        public void DeleteFromHeader(int id)
        {
            // The adapter returns the number of removed rows, which is only logged.
            var numDeleted = m_HeaderAdapter.Delete(id);
            s_Logger.Debug($"   Deleted {numDeleted} outdated header record(s) with id {id}");
        }

        // Complete the data from the supplied HTO record. 
        public IDataTransferObject GetDataRecord(IHeaderTransferObject hto)
        {
            // First tries a direct read by the header's DataId. If that returns null, it falls
            // back to a lookup by the header's service, location, reference, position and
            // timestamp. The method returns null if both lookups return null.
            return m_DataAdapter.Read(hto.DataId) ??
                   m_DataAdapter.GetByReference(hto.DId, hto.DLoc, hto.ReferenceId, hto.ReferenceValue, hto.Position,
                       hto.TimeStamp);
        }

        // Get the next valid HTO record (based on service, priority and last HTO id which was sent)
        public IHeaderTransferObject GetNextHeaderRecord(IMilanixBase ready)
        {
            s_Logger.Trace($"{ready.Context} GetNextHeaderRecord from Ready");
            var header = ready.Header;
            // Checks the DId against the service categories in order (customer, data storage,
            // M2M); the first match wins. A DId matching none of them queries all services.
            var queryService = QueryService.All;
            if (header.DId.IsCustomerService())
            {
                queryService = QueryService.Customer;
            }
            else if (header.DId.IsDataStorageService())
            {
                queryService = QueryService.DataStorage;
            }
            else if (header.DId.IsM2MService())
            {
                queryService = QueryService.M2M;
            }

            var nextHeader = GetNextHeaderId(ready.Context, header, queryService);
            s_Logger.Debug(
                $"{ready.Context} GetNextHeaderRecord for {queryService} found {nextHeader?.Id ?? 0}/{nextHeader?.DataId ?? 0}, last record sent {ready.Context.IdOfLastRecordSent}");
            return nextHeader;
        }

        public IEnumerable<IDataTransferObject> PerformQuery(IMilanixData data)
        {
            return m_DataAdapter.RunDataStorageQuery(data.Header.DId, data.Reference.Id, data.Reference.Value,
                data.Position, data.Header.TimeStamp);
        }

        // Save the incoming data record into the database.
        public int SaveToData(int id, IMilanixData data)
        {
            // Returns the id of a deleted predecessor record, or 0 if none was deleted.
            int affected;
            var deleted = 0;
            var record = data.ToDto(m_TransferFactory.GetDataTransferObject());
            record.Id = id;
            // Looks for an existing record with the same reference. A match is removed before the
            // new record is stored, except for binary data messages that are not deletes, where
            // both records are kept.
            var oldest = GetOldDataByReference(data);
            if (oldest != null)
            {
                s_Logger.Debug(
                    $"{data.Context} SaveToData: found existing record id {oldest.Id}, new id {id}");
                if (data.Reference.Id == ReferenceId.DataMessageBinary && data.Operation != Operation.Delete)
                {
                    s_Logger.Debug(
                        $"{data.Context} SaveToData keeping both records, reference={data.Reference.Id}, Operation={data.Operation}");
                    oldest = null; // keep both records in the database
                }
                else
                {
                    // The old record is deleted and then given the new id. Example: an existing
                    // record 40 and a new id 57 with Operation Insert delete record 40, insert the
                    // old content again as 57, and return 40. The same deletion also happens for
                    // Update, Change, Delete and Query.
                    affected = m_DataAdapter.Delete(oldest);
                    deleted = oldest.Id;
                    s_Logger.Debug(
                        $"{data.Context} SaveToData deleting existing data record id {oldest.Id}, affected rows {affected}");
                    oldest.Id = id;
                }
            }

            switch (data.Operation)
            {
                case Operation.Insert:
                    // Only a brand-new reference, or a kept binary message, inserts the incoming
                    // record itself.
                    if (oldest == null)
                    {
                        s_Logger.Trace($"{data.Context} SaveToData: Insert new data record {record.Id}");
                        s_Logger.Trace(
                            $"{data.Context} SaveToData: Update, Starting to insert new data record {record.Id}");
                        affected = m_DataAdapter.Insert(record);
                        s_Logger.Debug(
                            $"{data.Context} SaveToData: Insert, Inserted new data record, id {record.Id}, affected rows {affected}");
                    }
                    else
                    {
                        s_Logger.Trace(
                            $"{data.Context} SaveToData: Insert, Starting to insert old data record {oldest.Id} again");
                        affected = m_DataAdapter.Insert(oldest);
                        s_Logger.Debug(
                            $"{data.Context} SaveToData: Insert, Inserted old data record again, id {record.Id}, affected rows {affected}");
                    }

                    break;

                case Operation.Update:
                case Operation.Change:
                    s_Logger.Trace($"{data.Context} SaveToData: Update, Starting to insert new data record {record.Id}");
                    // Update and Change always insert the incoming record, because any predecessor
                    // was already deleted above.
                    affected = m_DataAdapter.Insert(record);
                    s_Logger.Debug(
                        $"{data.Context} SaveToData: Update, Inserted new data record, id {record.Id}, affected rows {affected}");
                    break;

                case Operation.Delete:
                    s_Logger.Debug(
                        $"{data.Context} SaveToData: Delete, id {record.Id}, {(oldest != null ? "already deleted" : "no data found")}");
                    break;

                case Operation.Query:
                    s_Logger.Debug($"{data.Context} SaveToData: Query, Not saved in DB");
                    break;

                default:
                    // An unknown operation throws here, after any predecessor record has already
                    // been deleted.
                    throw new ArgumentOutOfRangeException();
            }

            return deleted;
        }

        // Save the incoming data record into the database.
        public void SaveToHeader(int id, IMilanixData data, string receiverDId, string receiverDLoc, int minPrio, bool queryFlag)
        {
            // Setting DataId equal to Id links this header to the data record saved under the same
            // id, which GetDataRecord reads back by DataId.
            var hto = data.ToHto(m_TransferFactory.GetHeaderTransferObject());
            hto.DIdReceiver = receiverDId;
            hto.DLocReceiver = receiverDLoc;
            hto.Id = id;
            hto.DataId = hto.Id;
            hto.MinPrio = minPrio;
            hto.QueryFlag = queryFlag;

            var affected = m_HeaderAdapter.Insert(hto);
            s_Logger.Debug(
                $"{data.Context} SaveToHeader: Insert, Inserted new header record, id {hto.Id}, affected rows {affected}");
        }

        // This is the only place where Context.IdOfLastRecordSent is set.
        // Based on a dateTime given in Ready, the next HeaderId (IdOfLastRecordSent) and the State is calculated and stored in the context.
        public void SetIdOfLastRecordSent(IMilanixBase baseData)
        {
            DateTime dateTime;

            // Only Ready and Login messages carry a SincePointInTime. For any other message type
            // the context is left untouched.
            if (baseData is IMilanixReady ready)
            {
                dateTime = ready.SincePointInTime;
            }
            else if (baseData is IMilanixLogin login)
            {
                dateTime = login.SincePointInTime;
            }
            else
            {
                return;
            }

            var idOfLastRecordSent = m_HeaderAdapter.GetIdOfLastRecordSent(baseData.Header.DId, baseData.Header.DLoc,
                dateTime);
            // A result of 0 means the adapter found no position. The context is set to Error and
            // IdOfLastRecordSent keeps its previous value.
            if (idOfLastRecordSent == 0)
            {
                baseData.Context.State = ServiceState.Error;
                return;
            }

            baseData.Context.State = ServiceState.InProcess;
            // Stores one less than the returned id; for example, 120 is stored as 119.
            // GetNextHeaderRecord later passes this value to the header adapter as the last id
            // sent.
            baseData.Context.IdOfLastRecordSent = idOfLastRecordSent - 1;
        }

        // Remember the status of query HTOs (set QueryFlag)
        public int UpdateHeaderQueryFlag(IHeaderTransferObject hto)
        {
            var affected = 0;
            // Acts only on query headers that are not yet flagged, so a repeated call does nothing
            // and returns 0. The header is updated with the flag set and DataId cleared to 0, and
            // any affected-row count other than 1 is logged as an error.
            if (hto.Operation == Operation.Query && !hto.QueryFlag)
            {
                hto.QueryFlag = true;
                hto.DataId = 0;
                affected = m_HeaderAdapter.Update(hto);
                if (affected != 1)
                {
                    s_Logger.Error($"HTO update in data base failed for id {hto.Id}");
                }
            }

            return affected;
        }

        private IHeaderTransferObject? GetNextHeaderId(IServiceContext context, IMilanixHeader header, QueryService queryService)
        {
            // The lookup is keyed on the service category, the requesting DId and DLoc, the
            // context's priority, and the last id sent.
            return m_HeaderAdapter.GetByServiceDLocPrioId(queryService, header.DId, header.DLoc, context.DPrio,
                context.IdOfLastRecordSent);
        }

        private IDataTransferObject? GetOldDataByReference(IMilanixData data)
        {
            // Customer services use the type-based lookup, and all other services use the plain
            // reference lookup. Both pass null for DLoc, so records from any location of the same
            // DId match.
            return data.Header.DId.IsCustomerService()
                ? m_DataAdapter.GetByTypeReference(data.Header.DId, null, data.Reference.Id, data.Reference.Value,
                    data.Position, data.Header.TimeStamp)
                : m_DataAdapter.GetByReference(data.Header.DId, null, data.Reference.Id, data.Reference.Value,
                    data.Position, data.Header.TimeStamp);
        }

        private bool NeedsNoComplement(IMilanixData data)
        {
            // Remarks, numbers already known, counters and message or file references never need
            // complementing, and unlisted reference ids always do. For identifiers such as Rfid or
            // Mac, complementing is skipped only when the value is non-blank after trimming. For
            // example, an Rfid value of "  " trims to empty, so the method returns false and
            // ComplementReference runs its lookup.
            return data.Reference.Id switch
            {
                ReferenceId.Remark or ReferenceId.Rfc1867 or ReferenceId.CustomerNumber or ReferenceId.OrderNumber or
                    ReferenceId.OperatingHours or ReferenceId.EngineRpm =>
                    true,
                ReferenceId.Rfid or ReferenceId.TachographIdent or ReferenceId.CustomerNumber2 or ReferenceId.Mac or
                    ReferenceId.GnssPosition =>
                    !string.IsNullOrEmpty(data.Reference.Value.Trim()),
                ReferenceId.DataMessageBinary or ReferenceId.DataMessageAscii or ReferenceId.File => true,
                _ => false
            };
        }
    }
}
