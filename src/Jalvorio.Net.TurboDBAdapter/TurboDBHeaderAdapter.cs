/*
 * Stores and queries rows of the [Header] table in a TurboDB database for the IDbHeaderAdapter
 * contract. Each database call opens its own connection from the injected database adapter's
 * connection string, runs a parameterized statement and disposes both command and connection
 * before returning, so no connection state is kept between calls. Rows are turned into transfer
 * objects by ReadHeaderTransferObject, which maps columns by ordinal, so each SELECT that feeds it
 * must list the 19 columns in the same order. The next-record lookup first probes the exact
 * following Id. Only if that fails does it fall back to the first matching row with a greater Id.
 */
using System;
using System.Data;
using System.Text;
using Dataweb.TurboDBManaged;
using NLog;

using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.TurboDBAdapter
{
    /// <summary>
    /// Holds only the injected database adapter and a logger. The adapter supplies the connection
    /// string for every call and the factory that creates header transfer objects.
    /// </summary>
    public class TurboDBHeaderAdapter : IDbHeaderAdapter
    {
        // this data member is needed by all adapters and the Logger to access configuration infos 
        private readonly IDatabaseAdapter m_DatabaseAdapter;

        // get logger as it is used by all adapters
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

        // Constructor
        public TurboDBHeaderAdapter(IDatabaseAdapter databaseAdapter)
        {
            // save given parameter in data member            
            m_DatabaseAdapter = databaseAdapter;
        }

        /// <summary>
        /// Removes the header row with the given Id and returns the affected row count, which is 0
        /// when no row has that Id.
        /// </summary>
        public int Delete(int headerId)
        {
            // A new connection is created per call and closed when the using block ends, including
            // when the statement throws.
            using (var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText = "DELETE FROM [Header] WHERE (Id = :Id)";
                    // The value is bound to the :Id placeholder by the parameter name Id rather
                    // than being spliced into the SQL text.
                    command.Parameters.AddWithValue("Id", headerId);
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the header with exactly the given Id, but only if it also passes the service
        /// prefix and the DLoc, priority and QueryFlag conditions; otherwise returns null.
        /// </summary>
        public IHeaderTransferObject GetByServiceDLocPrioExactId(QueryService serviceType, string did, string dloc,
                                                                 int prio, int id)
        {
            // Builds the service-specific prefix of the WHERE clause. TargetedRequest restricts to
            // the caller's DId, Polling to TypeId '00000', and Responsible to TypeIds matching the
            // LIKE pattern 'M2M%%'. Any other service value leaves the prefix empty, so only the
            // shared conditions apply. Each prefix ends in AND so it joins directly onto the
            // following condition.
            string condition = string.Empty;
            if (serviceType == QueryService.TargetedRequest) condition = "(DId = :DId) AND";
            if (serviceType == QueryService.Polling) condition = "(TypeId = '00000') AND";
            if (serviceType == QueryService.Responsible) condition = "(TypeId like 'M2M%%') AND ";

            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                IHeaderTransferObject headerTransferObject = null;
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    // Shared conditions: DLocReceiver must be the asterisk literal or the caller's
                    // dloc, the row's own DLoc must differ from the caller's dloc, MinPrio must be
                    // at least prio unless it is 9, and QueryFlag must not be 1. Example: with
                    // dloc 'A' and prio 3, a row with DLoc 'B' and MinPrio 5 passes, while MinPrio
                    // 2 or DLoc 'A' fails.
                    command.CommandText = "SELECT Id, Version, DId, TypeId, DLoc, DIdReceiver, DLocReceiver, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, MinPrio, QueryFlag, DataId "
                                      + "FROM [Header] "
                                      + $"WHERE ({condition} (DLocReceiver = '**********' OR DLocReceiver = :DLoc) "
                                      + " AND (DLoc <> :DLoc) AND (MinPrio >= :Prio OR MinPrio = 9) "
                                      + "AND (Id = :Id) AND (QueryFlag <> 1))";
                    // DId is bound only for TargetedRequest, because only that prefix puts :DId
                    // into the statement text.
                    if (serviceType == QueryService.TargetedRequest) command.Parameters.AddWithValue("DId", did);
                    // :DLoc appears twice in the statement and is bound once by name.
                    command.Parameters.AddWithValue("DLoc", dloc);
                    command.Parameters.AddWithValue("Prio", prio);
                    command.Parameters.AddWithValue("Id", id);
                    // SingleResult and SequentialAccess mean one result set whose columns are read
                    // in ascending order, which ReadHeaderTransferObject follows.
                    using (TurboDBDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        // Each matching row overwrites the result, so the last row read is
                        // returned. With no match, the initial null is returned.
                        while (reader.Read())
                        {
                            headerTransferObject = ReadHeaderTransferObject(reader);
                        }
                        return headerTransferObject;
                    }
                }
            }
        }

		/// <summary>
		/// Returns the next header after the given Id that passes the same filters, or null when
		/// none exists. Example: for id 41 it first tries Id 42 exactly. If 42 is missing or
		/// filtered out, it returns the lowest qualifying Id above 41, say 47.
		/// </summary>
		public IHeaderTransferObject GetByServiceDLocPrioId(QueryService serviceType, string did, string dloc, int prio, int id)
		{
            string condition = string.Empty;
            if (serviceType == QueryService.TargetedRequest) condition = "(DId = :DId) AND";
            if (serviceType == QueryService.Polling) condition = "(TypeId = '00000') AND";
            if (serviceType == QueryService.Responsible) condition = "(TypeId like 'M2M%%') AND ";

            // first select record with next higher id and same conditions as last retrieved record
            // if that record does not exist, the last retrieved record had been deleted due to expiration
            // in that case we need the next following record with higher id.
            // If we would query directly for the next higher id, we could return a record that existed before
            // the last record requested by the client was deleted.
            var header = GetByServiceDLocPrioExactId(serviceType, did, dloc, prio, id+1);
            // The exact probe succeeded, so the fallback query and its connection are skipped.
            if (header != null)
            {
                return header;
            }
            // The fallback uses a second, separate connection; the probe's connection is already
            // closed.
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                IHeaderTransferObject headerTransferObject = null;
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
					// Same filters as the exact probe, but Id > :Id with ORDER BY Id and TOP 1
					// yields the smallest qualifying Id after the given one.
					command.CommandText = "SELECT TOP 1 Id, Version, DId, TypeId, DLoc, DIdReceiver, DLocReceiver, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, MinPrio, QueryFlag, DataId "
                    + "FROM [Header] "
                    + $"WHERE ({condition} (DLocReceiver = '**********' OR DLocReceiver = :DLoc) "
                    + " AND (DLoc <> :DLoc) AND (MinPrio >= :Prio OR MinPrio = 9) "
                    + "AND (Id > :Id) AND (QueryFlag <> 1)) ORDER BY Id";
                    if (serviceType == QueryService.TargetedRequest) command.Parameters.AddWithValue("DId", did);
                    command.Parameters.AddWithValue("DLoc", dloc);
                    command.Parameters.AddWithValue("Prio", prio);
                    // Here :Id is the caller's id itself, not id+1; the strict greater-than
                    // already excludes it.
                    command.Parameters.AddWithValue("Id", id);
                    using (TurboDBDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            headerTransferObject = ReadHeaderTransferObject(reader);
                        }
                        return headerTransferObject;
                    }
                }
            }  
		}

        /// <summary>
        /// Returns the Id of the earliest header whose TimeStmp is strictly later than the given
        /// time, or 0 when no such row exists. The row is chosen by time alone.
        /// </summary>
        public int GetIdOfLastRecordSent(string did, string dloc, DateTime timeOfLastRecordSent)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                int id = 0;
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT TOP 1 Id, TimeStmp FROM [Header] WHERE (TimeStmp > :TimeStmp) ORDER BY TimeStmp";
                    command.Parameters.AddWithValue("TimeStmp", timeOfLastRecordSent);
                    using (TurboDBDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            id = reader.GetInt32(0);
                        }
                        return id;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the highest Id in the table, or 0 when the table is empty. The descending order
        /// with TOP 1 reads only the largest Id.
        /// </summary>
        public int GetMaxId()
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                int maxId = 0;
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT TOP 1 Id FROM [Header] ORDER BY Id DESC";
                    using (TurboDBDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            maxId = reader.GetInt32(0);
                        }
                        return maxId;
                    }
                }
            }
        }
 
        /// <summary>
        /// Writes a new header row with all 19 columns and returns the affected row count. The Id
        /// is taken from the header as it is; nothing here assigns or checks it.
        /// </summary>
        public int Insert(IHeaderTransferObject header)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "INSERT INTO [Header] (Id, Version, DId, TypeId, DLoc, DIdReceiver, DLocReceiver, " +
                        "TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, " +
                        "VehicleIdentification, OrderNumber, Position, MinPrio, QueryFlag, DataId)" +
                        "VALUES (:Id, :Version, :DId, :TypeId, :DLoc, :DIdReceiver, :DLocReceiver, " +
                        ":TimeStmp, :Operation, :Reference, :VehicleKBA, :CustomerNumber, :VehicleRegistration, " +
                        ":VehicleIdentification, :OrderNumber, :Position, :MinPrio, :QueryFlag, :DataId)";

                    command.Parameters.AddWithValue("Id", header.Id);
                    command.Parameters.AddWithValue("Version", header.Version);
                    command.Parameters.AddWithValue("DId", header.DId);
                    command.Parameters.AddWithValue("TypeId", header.TypeId);
                    command.Parameters.AddWithValue("DLoc", header.DLoc);
                    command.Parameters.AddWithValue("DIdReceiver", header.DIdReceiver);
                    command.Parameters.AddWithValue("DLocReceiver", header.DLocReceiver);
                    command.Parameters.AddWithValue("TimeStmp", header.TimeStamp);
                    // Operation and ReferenceId are stored as strings via ToAwnString.
                    // ReadHeaderTransferObject converts them back with ToOperation and
                    // ToReferenceId, so both directions have to change together.
                    command.Parameters.AddWithValue("Operation", header.Operation.ToAwnString());
                    command.Parameters.AddWithValue("Reference", header.ReferenceId.ToAwnString());
                    command.Parameters.AddWithValue("VehicleKBA", header.VehicleKba);
                    command.Parameters.AddWithValue("CustomerNumber", header.CustomerNumber);
                    command.Parameters.AddWithValue("VehicleRegistration", header.VehicleRegistration);
                    command.Parameters.AddWithValue("VehicleIdentification", header.VehicleIdentification);
                    command.Parameters.AddWithValue("OrderNumber", header.OrderNumber);
                    command.Parameters.AddWithValue("Position", header.Position);
                    command.Parameters.AddWithValue("MinPrio", header.MinPrio);
                    command.Parameters.AddWithValue("QueryFlag", header.QueryFlag);
                    command.Parameters.AddWithValue("DataId", header.DataId);
                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Loads one header by Id through the shared column mapping and returns null when no row
        /// has that Id.
        /// </summary>
        public IHeaderTransferObject Read(int headerId)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                IHeaderTransferObject headerTransferObject = null;
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT Id, Version, DId, TypeId, DLoc, DIdReceiver, DLocReceiver, TimeStmp, Operation, " +
                        "Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, " +
                        "OrderNumber, Position, MinPrio, QueryFlag, DataId " +
                        "FROM [Header] WHERE (Id = :Id)";
                    command.Parameters.AddWithValue("Id", headerId);
                    using (TurboDBDataReader reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            headerTransferObject = ReadHeaderTransferObject(reader);
                        }
                        return headerTransferObject;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites every column except Id of the row whose Id equals header.Id, so the header
        /// must be fully populated. Returns the affected row count, which is 0 if that row does not
        /// exist.
        /// </summary>
        public int Update(IHeaderTransferObject header)
        {
            using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
            {
                connection.Open();
                using (TurboDBCommand command = connection.CreateCommand())
                {
                    command.CommandText =
                        "UPDATE [Header] SET Version = :Version, DId = :DId, TypeId = :TypeId, " +
                        "DLoc = :DLoc, DIdReceiver = :DIdReceiver, DLocReceiver = :DLocReceiver, TimeStmp = :TimeStmp, " +
                        "Operation = :Operation, Reference = :Reference, VehicleKBA = :VehicleKBA, " +
                        "CustomerNumber = :CustomerNumber, VehicleRegistration = :VehicleRegistration, " +
                        "VehicleIdentification = :VehicleIdentification, OrderNumber = :OrderNumber, Position = :Position, " +
                        "MinPrio = :MinPrio, QueryFlag = :QueryFlag, DataId = :DataId WHERE (Id = :Id)";
                    
                    command.Parameters.AddWithValue("Id", header.Id);
                    command.Parameters.AddWithValue("Version", header.Version);
                    command.Parameters.AddWithValue("DId", header.DId);
                    command.Parameters.AddWithValue("TypeId", header.TypeId);
                    command.Parameters.AddWithValue("DLoc", header.DLoc);
                    command.Parameters.AddWithValue("DIdReceiver", header.DIdReceiver);
                    command.Parameters.AddWithValue("DLocReceiver", header.DLocReceiver);
                    command.Parameters.AddWithValue("TimeStmp", header.TimeStamp);
                    command.Parameters.AddWithValue("Operation", header.Operation.ToAwnString());
                    command.Parameters.AddWithValue("Reference", header.ReferenceId.ToAwnString());
                    command.Parameters.AddWithValue("VehicleKBA", header.VehicleKba);
                    command.Parameters.AddWithValue("CustomerNumber", header.CustomerNumber);
                    command.Parameters.AddWithValue("VehicleRegistration", header.VehicleRegistration);
                    command.Parameters.AddWithValue("VehicleIdentification", header.VehicleIdentification);
                    command.Parameters.AddWithValue("OrderNumber", header.OrderNumber);
                    command.Parameters.AddWithValue("Position", header.Position);
                    command.Parameters.AddWithValue("MinPrio", header.MinPrio);
                    command.Parameters.AddWithValue("QueryFlag", header.QueryFlag);
                    command.Parameters.AddWithValue("DataId", header.DataId);
                    return command.ExecuteNonQuery();
                }
            }
        }

		/// <summary>
		/// Acts only for the VersionHighRepository4_2 and Version4_0 targets. For those it deletes
		/// every header whose TypeId is '00000', logs the count and returns true. For any other
		/// target it touches nothing and returns false.
		/// </summary>
		public bool UpgradeSchema(DatabaseSchema targetSchema, Encoding encoding)
        {
            if (targetSchema == DatabaseSchema.VersionHighRepository4_2 || targetSchema == DatabaseSchema.Version4_0)
            {
                using (TurboDBConnection connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString))
                {
                    connection.Open();
                    using (TurboDBCommand command = connection.CreateCommand())
                    {
                        // '00000' is the same TypeId that the Polling filter selects, so after
                        // this delete no rows remain for that service until new ones are inserted.
                        command.CommandText = "DELETE FROM [Header] WHERE (TypeId = '00000')";
                        var count = command.ExecuteNonQuery();
                        // A count of 0 is still logged and still returns true.
                        m_Logger.Info($"TurboDBHeaderAdapter.UpgradeSchema: {count} record(s) removed for data base upgrade");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a transfer object through the adapter's factory and fills it from column
        /// ordinals 0 to 18, matching the SELECT lists above. The readers use SequentialAccess, so
        /// columns must be read strictly in ascending order. Reordering these lines or the SELECT
        /// columns would misassign values or fail.
        /// </summary>
        private IHeaderTransferObject ReadHeaderTransferObject(IDataRecord reader)
        {
            IHeaderTransferObject headerTransferObject = m_DatabaseAdapter.TransferFactory.GetHeaderTransferObject();
            headerTransferObject.Id = reader.GetInt32(0);
            headerTransferObject.Version = reader.GetString(1);
            headerTransferObject.DId = reader.GetString(2);
            headerTransferObject.TypeId = reader.GetString(3);
            headerTransferObject.DLoc = reader.GetString(4);
            headerTransferObject.DIdReceiver = reader.GetString(5);
            headerTransferObject.DLocReceiver = reader.GetString(6);
            headerTransferObject.TimeStamp = reader.GetDateTime(7);
            headerTransferObject.Operation = reader.GetString(8).ToOperation();
            headerTransferObject.ReferenceId = reader.GetString(9).ToReferenceId();
            headerTransferObject.VehicleKba = reader.GetString(10);
            headerTransferObject.CustomerNumber = reader.GetString(11);
            headerTransferObject.VehicleRegistration = reader.GetString(12);
            headerTransferObject.VehicleIdentification = reader.GetString(13);
            headerTransferObject.OrderNumber = reader.GetString(14);
            headerTransferObject.Position = reader.GetInt32(15);
            headerTransferObject.MinPrio = reader.GetInt32(16);
            headerTransferObject.QueryFlag = reader.GetBoolean(17);
            headerTransferObject.DataId = reader.GetInt32(18);
            return headerTransferObject;
        }
    }
}
