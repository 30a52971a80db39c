/*
 * Stores and retrieves record rows in a TurboDB table named Data through ADO.NET-style commands,
 * and upgrades that table's layout. Each public method opens its own connection from the injected
 * adapter's connection string, runs one parameterised statement, and disposes the connection
 * before returning. Every SELECT lists the same nineteen columns in the same order, so that
 * ReadDataTransferObject can turn any row into a transfer object by column position. The lookup
 * methods build their WHERE text from private fragment builders, and each command's parameters
 * must match the placeholders those fragments contain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dataweb.TurboDBManaged;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces;
using Jalvorio.Net.Interfaces.Adapter;
using IDbDataAdapter = Jalvorio.Net.Interfaces.Adapter.IDbDataAdapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using NLog;

namespace Jalvorio.Net.TurboDBAdapter;

/// <summary>
/// Implements the data adapter interface for TurboDB. Other than the adapter and logger it holds no
/// state between calls, and it keeps no connection open between calls.
/// </summary>
public class TurboDBDataAdapter : IDbDataAdapter
{
    /// <summary>
    /// Supplies the connection string for every call and the factory that creates the transfer
    /// objects ReadDataTransferObject fills.
    /// </summary>
    private readonly IDatabaseAdapter m_DatabaseAdapter;
    private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();

    public TurboDBDataAdapter(IDatabaseAdapter databaseAdapter)
    {
        m_DatabaseAdapter = databaseAdapter;
    }

    /// <summary>
    /// Returns the newest row, by TimeStmp, that matches every filled-in field of the reference, or
    /// null if no row matches. If the reference has none of the listed ids and no non-blank fields,
    /// the query has no WHERE clause and returns the newest row in the table.
    /// </summary>
    public IDataTransferObject? ComplementReference(IMilanixReference reference)
    {
        var query = QueryAnyUsedReference(reference);

        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        IDataTransferObject? result = null;
        using (var command = connection.CreateCommand())
        {
            // TOP 1 together with ORDER BY TimeStmp DESC keeps only the most recent match, so the
            // read loop below runs at most once.
            command.CommandText = $"SELECT TOP 1 Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] {query} ORDER BY TimeStmp DESC";


            // These five ids must match the ids in QueryAnyUsedReference's switch, because
            // :ReferenceId is only in the WHERE text for them. Adding a parameter that has no
            // placeholder, or leaving one out, breaks that agreement.
            switch (reference.Id)
            {
                case ReferenceId.Kba:
                case ReferenceId.CustomerNumber:
                case ReferenceId.LicensePlate:
                case ReferenceId.Fgst:
                case ReferenceId.OrderNumber:
                    command.Parameters.AddWithValue("ReferenceId", reference.Id.ToAwnString());
                    break;
            }

            // Each optional parameter is added under the same IsNotNullOrBlank test that
            // QueryAnyUsedReference uses to add its placeholder. Both tests must change together.
            if (reference.CustomerNumber.IsNotNullOrBlank())
            {
                command.Parameters.AddWithValue("CustomerNumber", reference.CustomerNumber);
            }

            if (reference.IdentificationNumber.IsNotNullOrBlank())
            {
                command.Parameters.AddWithValue("IdentificationNumber", reference.IdentificationNumber);
            }

            if (reference.KbaNumber.IsNotNullOrBlank())
            {
                command.Parameters.AddWithValue("KbaNumber", reference.KbaNumber);
            }

            if (reference.LicensePlate.IsNotNullOrBlank())
            {
                command.Parameters.AddWithValue("LicensePlate", reference.LicensePlate);
            }

            if (reference.OrderNumber.IsNotNullOrBlank())
            {
                command.Parameters.AddWithValue("OrderNumber", reference.OrderNumber);
            }


            // SequentialAccess streams each row, so its columns have to be read in increasing
            // ordinal order. ReadDataTransferObject keeps that order.
            using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                result = ReadDataTransferObject(reader);
            }

            return result;
        }
    }

    /// <summary>
    /// Deletes the row whose Id equals data.Id and returns the number of rows removed. The count is
    /// 0 when no such row exists.
    /// </summary>
    public int Delete(IDataTransferObject data)
    {
        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM [Data] WHERE (Id = :Id)";


        // Add input parameters and set values
        command.Parameters.AddWithValue(":Id", data.Id);

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks up a row by DId, and by DLoc when given, then by the stored reference value. For an
    /// order number the match also uses the exact Position; for the other reference kinds it uses
    /// the exact TimeStmp. Returns null when nothing matches, and the last row read when several
    /// match.
    /// </summary>
    public IDataTransferObject? GetByReference(string? did, string? dloc, ReferenceId referenceId, string referenceValue,
        int position, DateTime timestamp)
    {
        // For reference ids that QueryExactReferenceTimePos does not handle, the fragment is
        // empty, so only DId and DLoc filter the rows.
        string query = QueryExactReferenceTimePos(referenceId);

        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        IDataTransferObject? result = null;
        using (var command = connection.CreateCommand())
        {
            // A null dloc means every location. The DLoc condition and its parameter are then both
            // left out, so the text and the parameter list stay in step.
            if (dloc == null)
            {
                command.CommandText = $"SELECT Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] WHERE (DId = :DId) {query}";
            }
            else
            {
                command.CommandText = $"SELECT Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] WHERE (DId = :DId) AND (DLoc = :DLoc) {query}";
            }

            command.Parameters.AddWithValue("DId", did);

            if (dloc != null)
            {
                command.Parameters.AddWithValue("DLoc", dloc);
            }

            command.Parameters.AddWithValue("Reference", referenceValue);

            // Only one of Position or TimeStamp is added. It is the one the fragment names:
            // Position for OrderNumber, TimeStamp for the other handled ids.
            if (referenceId == ReferenceId.OrderNumber)
            {
                command.Parameters.AddWithValue("Position", position);
            }
            else
            {
                command.Parameters.AddWithValue("TimeStamp", timestamp);
            }

            using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                result = ReadDataTransferObject(reader);
            }

            return result;
        }
    }

    /// <summary>
    /// Like GetByReference, but filters on TypeId instead of DId, and matches the reference without
    /// a timestamp condition. Order numbers still need an exact Position.
    /// </summary>
    public IDataTransferObject? GetByTypeReference(string typeId, string? dloc, ReferenceId referenceId,
        string referenceValue, int position, DateTime timestamp)
    {
        string query = QueryReferencePos(referenceId);
        // The stored TypeId is compared using at most its last five characters. For example,
        // "ABCDEFG" becomes "CDEFG", while "ABC" stays as it is.
        if (typeId.Length > 5)
        {
            typeId = typeId.Substring(typeId.Length - 5, 5);
        }

        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        IDataTransferObject? result = null;
        using (var command = connection.CreateCommand())
        {
            if (dloc == null)
            {
                command.CommandText = $"SELECT Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] WHERE (TypeId = :TypeId) {query}";
            }
            else
            {
                command.CommandText = $"SELECT Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] WHERE (TypeId = :TypeId) AND (DLoc = :DLoc) {query}";
            }

            command.Parameters.AddWithValue("TypeId", typeId);

            if (dloc != null)
            {
                command.Parameters.AddWithValue("DLoc", dloc);
            }

            command.Parameters.AddWithValue("Reference", referenceValue);
            if (referenceId == ReferenceId.OrderNumber)
            {
                command.Parameters.AddWithValue("Position", position);
            }
            else
            {
                command.Parameters.AddWithValue("TimeStamp", timestamp);
            }

            using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                result = ReadDataTransferObject(reader);
            }

            return result;
        }
    }

    /// <summary>
    /// Returns the largest Id in the table, or 0 when the table is empty, because the loop then
    /// never assigns result.
    /// </summary>
    public int GetMaxId()
    {
        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        int result = 0;
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = $@"SELECT TOP 1 Id FROM [Data] ORDER BY Id DESC";
            using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                result = reader.GetInt32(0);
            }

            return result;
        }
    }

    /// <summary>
    /// Inserts one row and returns the number of rows affected. The BlobData column and its
    /// parameter appear only when BlobData is not null, so a null blob is never written explicitly.
    /// </summary>
    public int Insert(IDataTransferObject data)
    {
        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        if (data.BlobData != null)
        {
            command.CommandText =
                @"INSERT INTO [Data] (Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData)VALUES (:Id, :Version, :DId, :TypeId, :DLoc, :TimeStmp, :Operation, :Reference, :VehicleKBA, :CustomerNumber, :VehicleRegistration, :VehicleIdentification, :OrderNumber, :Position, :Result, :DataLength, :DataType, :Data, :BlobData)";
        }
        else
        {
            command.CommandText =
                @"INSERT INTO [Data] (Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data)VALUES (:Id, :Version, :DId, :TypeId, :DLoc, :TimeStmp, :Operation, :Reference, :VehicleKBA, :CustomerNumber, :VehicleRegistration, :VehicleIdentification, :OrderNumber, :Position, :Result, :DataLength, :DataType, :Data)";
        }

        command.Parameters.AddWithValue("Id", data.Id);
        command.Parameters.AddWithValue("Version", data.Version);
        command.Parameters.AddWithValue("DId", data.DId);
        command.Parameters.AddWithValue("TypeId", data.TypeId);
        command.Parameters.AddWithValue("DLoc", data.DLoc);
        // The value for the TimeStmp column comes from the object's TimeStamp property. The lookup
        // methods later compare this column against it.
        command.Parameters.AddWithValue("TimeStmp", data.TimeStamp);
        command.Parameters.AddWithValue("Operation", data.Operation.ToAwnString());
        command.Parameters.AddWithValue("Reference", data.ReferenceId.ToAwnString());
        command.Parameters.AddWithValue("VehicleKBA", data.VehicleKba);
        command.Parameters.AddWithValue("CustomerNumber", data.CustomerNumber);
        command.Parameters.AddWithValue("VehicleRegistration", data.VehicleRegistration);
        command.Parameters.AddWithValue("VehicleIdentification", data.VehicleIdentification);
        command.Parameters.AddWithValue("OrderNumber", data.OrderNumber);
        command.Parameters.AddWithValue("Position", data.Position);
        command.Parameters.AddWithValue("Result", data.Result);
        command.Parameters.AddWithValue("DataLength", data.DataLength);
        // DataType is stored as a one-character string made from the enum's numeric value cast to
        // char. ReadDataTransferObject reverses this by casting the first character back to the
        // enum.
        command.Parameters.AddWithValue("DataType", Convert.ToString((char)data.DataType));
        command.Parameters.AddWithValue("Data", data.Data);
        if (data.BlobData != null)
        {
            command.Parameters.AddWithValue("BlobData", data.BlobData);
        }

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the row with the given Id, or null if none exists.
    /// </summary>
    public IDataTransferObject? Read(int dataId)
    {
        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        IDataTransferObject? result = null;

        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                @"SELECT Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] WHERE (Id = :Id)";
            command.Parameters.AddWithValue("Id", dataId);

            using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                result = ReadDataTransferObject(reader);
            }

            return result;
        }
    }

    /// <summary>
    /// Runs a search that can return many rows and uses wildcards. It returns every matching row
    /// that is a message or blob message, or that has a positive DataLength. Each returned object
    /// has its Operation set to Query. The did's ending chooses the scope of the search, and the
    /// timestamp and position values choose the ordering and limits, as QueryLikeReferenceTimePos
    /// describes.
    /// </summary>
    public IEnumerable<IDataTransferObject> RunDataStorageQuery(string did, ReferenceId referenceId,
        string referenceValue, int position, DateTime timestamp)
    {
        // By default the search is limited to the exact DId. Each branch below either replaces
        // that DId condition or drops it, and records its choice in queryService.
        var queryService = QueryService.SpecificDid;

        var dids = "(DId = :DId) AND ";
        // A did ending in five asterisks searches every DId. The DId parameter is still added
        // later, but no placeholder uses it.
        if (did.EndsWith("*****"))
        {
            dids = string.Empty;
            queryService = QueryService.GenericDid;
        }
        else if (did.EndsWith("00000"))
        {
            dids = $"(TypeId = '00000') AND ";
            queryService = QueryService.TypeIdDid;
        }
        else if (did.Substring(5, 3).Equals("M2M"))
        {
            dids = $"(TypeId like 'M2M%%') AND ";
            queryService = QueryService.M2MDid;
        }

        // && binds tighter than ||. So TOP 1 applies when the timestamp has exactly one tick and
        // the id is not OrderNumber, or whenever position is -1 for any id. For example, Kba with
        // one tick gives TOP 1, OrderNumber with position -1 gives TOP 1, and OrderNumber with one
        // tick and position 3 gives no limit.
        string top = timestamp.Ticks == 1 && referenceId != ReferenceId.OrderNumber || position == -1
            ? "TOP 1"
            : string.Empty;

        var result = new List<IDataTransferObject>();
        string queryLike = QueryLikeReferenceTimePos(referenceId, queryService, position, timestamp);

        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        IDataTransferObject? dto = null;

        using (var command = connection.CreateCommand())
        {
            // The "(" after WHERE is closed by the ")" that QueryLikeReferenceTimePos appends, so
            // these two pieces of text must stay balanced together.
            command.CommandText =
                $"SELECT {top} Id, Version, DId, TypeId, DLoc, TimeStmp, Operation, Reference, VehicleKBA, CustomerNumber, VehicleRegistration, VehicleIdentification, OrderNumber, Position, Result, DataLength, DataType, Data, BlobData FROM [Data] WHERE ({dids} {queryLike}";

            // Replace asterisk wildcard with percent
            string referenceWild = referenceValue;
            // A user-supplied asterisk becomes the SQL LIKE wildcard, and surrounding spaces are
            // trimmed. For example, "AB 12*" becomes "AB 12%" and matches any value starting with
            // "AB 12". Values without an asterisk are left untrimmed.
            if (referenceValue.Contains("*"))
            {
                referenceWild = referenceValue.Replace('*', '%').Trim();
            }

            command.Parameters.AddWithValue("DId", did);
            command.Parameters.AddWithValue("Reference", referenceWild);
            command.Parameters.AddWithValue("Position", position);
            command.Parameters.AddWithValue("TimeStamp", timestamp);


            // SingleResult is not passed here, unlike the other readers, but SequentialAccess
            // still requires reading columns in order.
            using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                dto = ReadDataTransferObject(reader);
                dto.Operation = Operation.Query;
                // Rows whose type is neither Message nor BlobMessage are skipped when their
                // DataLength is 0 or less.
                if (dto.DataType is DataType.Message or DataType.BlobMessage || dto.DataLength > 0)
                {
                    result.Add(dto);
                }
            }

            if (dto != null)
            {
                dto.Operation = Operation.Error;
            }

            return result;
        }
    }


    /// <summary>
    /// Rewrites every column of the row with the given Id and returns the number of rows affected.
    /// When BlobData is null, the BlobData column is left out of the SET list, so the row keeps
    /// whatever blob it already had.
    /// </summary>
    public int Update(IDataTransferObject data)
    {
        using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();

        // Update blob or no blob data using different update statements
        if (data.BlobData != null)
        {
            command.CommandText =
                @"UPDATE [Data] SET Version = :Version, DId = :DId, TypeId = :TypeId, DLoc = :DLoc, TimeStmp = :TimeStmp, Operation = :Operation, Reference = :Reference, VehicleKBA = :VehicleKBA, CustomerNumber = :CustomerNumber, VehicleRegistration = :VehicleRegistration, VehicleIdentification = :VehicleIdentification, OrderNumber = :OrderNumber, Position = :Position, Result = :Result, DataLength = :DataLength, DataType = :DataType, Data = :Data, BlobData = :BlobData WHERE (Id = :Id)";
        }
        else
        {
            command.CommandText =
                @"UPDATE [Data] SET Version = :Version, DId = :DId, TypeId = :TypeId, DLoc = :DLoc, TimeStmp = :TimeStmp, Operation = :Operation, Reference = :Reference, VehicleKBA = :VehicleKBA, CustomerNumber = :CustomerNumber, VehicleRegistration = :VehicleRegistration, VehicleIdentification = :VehicleIdentification, OrderNumber = :OrderNumber, Position = :Position, Result = :Result, DataLength = :DataLength, DataType = :DataType, Data = :Data WHERE (Id = :Id)";
        }


        command.Parameters.AddWithValue("Id", data.Id);
        command.Parameters.AddWithValue("Version", data.Version);
        command.Parameters.AddWithValue("DId", data.DId);
        command.Parameters.AddWithValue("TypeId", data.TypeId);
        command.Parameters.AddWithValue("DLoc", data.DLoc);
        command.Parameters.AddWithValue("TimeStmp", data.TimeStamp);
        command.Parameters.AddWithValue("Operation", data.Operation.ToAwnString());
        command.Parameters.AddWithValue("Reference", data.ReferenceId.ToAwnString());
        command.Parameters.AddWithValue("VehicleKBA", data.VehicleKba);
        command.Parameters.AddWithValue("CustomerNumber", data.CustomerNumber);
        command.Parameters.AddWithValue("VehicleRegistration", data.VehicleRegistration);
        command.Parameters.AddWithValue("VehicleIdentification", data.VehicleIdentification);
        command.Parameters.AddWithValue("OrderNumber", data.OrderNumber);
        command.Parameters.AddWithValue("Position", data.Position);
        command.Parameters.AddWithValue("Result", data.Result);
        // Here DataType is added before DataLength, the reverse of Insert. The parameters are
        // matched by name, so their order does not matter.
        command.Parameters.AddWithValue("DataType", Convert.ToString((char)data.DataType));
        command.Parameters.AddWithValue("DataLength", data.DataLength);
        command.Parameters.AddWithValue("Data", data.Data);

        if (data.BlobData != null)
        {
            command.Parameters.AddWithValue("BlobData", data.BlobData);
        }

        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// For Uireq, this removes the rows flagged as non-blob and returns false. For Database, it
    /// moves the old Blob and OpaqueData columns into DataType, Data and BlobData, and returns true
    /// if every step succeeds. Errors are only caught and logged on the Database path.
    /// </summary>
    public bool UpgradeSchema(DatabaseSchema targetSchema, System.Text.Encoding encoding)
    {
        if (targetSchema == DatabaseSchema.Uireq)
        {
            // Delete all non-blob data records (UIREQ check)
            using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // The Uireq step is not wrapped in try, so a database error here reaches the caller.
            command.CommandText = @"DELETE FROM [Data] WHERE (Blob = 0)";
            int count = command.ExecuteNonQuery();
            m_Logger.Info($"TurboDBDataAdapter.UpgradeSchema: {count} record(s) removed for data base upgrade");
        }

        if (targetSchema == DatabaseSchema.Database)
        {
            // Any failure in the steps below, including one rethrown by UpdateData, is logged and
            // turns into a false return. Statements that already ran are not undone.
            try
            {
                // Alter table add (renamed) columns 
                using var connection = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
                connection.Open();

                // Add new columns
                using (var command = connection.CreateCommand())
                {
                    // The new columns have to exist before the blob copy and UpdateData write into
                    // them.
                    command.CommandText =
                        @"ALTER TABLE Data ADD COLUMN [DataType]  WCHAR(1), ADD COLUMN [Data] LONGVARWCHAR, ADD COLUMN BlobData LONGVARBINARY";
                    var result = command.ExecuteNonQuery();
                    m_Logger.Info($"TurboDBDataAdapter.UpgradeSchema: {result} added new columns");
                }

                // Update blob records
                using (var command2 = connection.CreateCommand())
                {
                    // Blob rows have their bytes copied into BlobData, are marked with type 'F',
                    // and get DataLength 0, so later reads treat their Data as empty text.
                    command2.CommandText =
                        @"UPDATE [Data] set DataType = 'F', BlobData = OpaqueData, DataLength = 0 WHERE Blob = true";
                    var result = command2.ExecuteNonQuery();
                    m_Logger.Info($"TurboDBDataAdapter.UpgradeSchema: {result} updated blob");
                }

                // Update data records
                UpdateData(connection);

                // Drop old columns 
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"ALTER TABLE Data DROP [Blob], DROP [OpaqueData]";
                    var result = command.ExecuteNonQuery();
                    m_Logger.Info($"TurboDBDataAdapter.UpgradeSchema: {result} removed old columns");
                }

                return true;
            }
            catch (Exception exception)
            {
                m_Logger.Error($"TurboDBDataAdapter.UpgradeSchema failed {exception}");
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a WHERE clause that ANDs together one equality test for each part of the reference
    /// that is present. For example, an OrderNumber id with a customer number and an order number
    /// gives " WHERE ( (Reference = :ReferenceId) AND  (CustomerNumber = :CustomerNumber) AND
    /// (OrderNumber = :OrderNumber))". It returns an empty string when nothing applies.
    /// </summary>
    private static string QueryAnyUsedReference(IMilanixReference reference)
    {
        var query = string.Empty;

        switch (reference.Id)
        {
            case ReferenceId.Kba:
            case ReferenceId.CustomerNumber:
            case ReferenceId.LicensePlate:
            case ReferenceId.Fgst:
            case ReferenceId.OrderNumber:
                query = " (Reference = :ReferenceId)";
                break;
        }

        if (reference.KbaNumber.IsNotNullOrBlank())
        {
            // " AND " is only added once something is already in the text, so the first condition
            // never starts with a dangling AND.
            if (!string.IsNullOrEmpty(query))
            {
                query += " AND ";
            }

            query += " (VehicleKBA = :KbaNumber)";
        }

        if (reference.CustomerNumber.IsNotNullOrBlank())
        {
            if (!string.IsNullOrEmpty(query))
            {
                query += " AND ";
            }

            query += " (CustomerNumber = :CustomerNumber)";
        }

        if (reference.LicensePlate.IsNotNullOrBlank())
        {
            if (!string.IsNullOrEmpty(query))
            {
                query += " AND ";
            }

            query += " (VehicleRegistration = :LicensePlate)";
        }

        if (reference.IdentificationNumber.IsNotNullOrBlank())
        {
            if (!string.IsNullOrEmpty(query))
            {
                query += " AND ";
            }

            query += " (VehicleIdentification = :IdentificationNumber)";
        }

        if (reference.OrderNumber.IsNotNullOrBlank())
        {
            if (!string.IsNullOrEmpty(query))
            {
                query += " AND ";
            }

            query += " (OrderNumber = :OrderNumber)";
        }

        if (!string.IsNullOrEmpty(query))
        {
            return $" WHERE ({query})";
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the text appended after the DId and DLoc conditions. It starts with AND, tests the
    /// one-character Reference code, compares the matching column to :Reference, and adds an exact
    /// TimeStmp test, or an exact Position test for order numbers. Other ids give an empty string.
    /// </summary>
    private static string QueryExactReferenceTimePos(ReferenceId referenceId)
    {
        string query = string.Empty;
        switch (referenceId)
        {
            case ReferenceId.Kba:
                query = "AND (Reference = '1') AND (VehicleKBA = :Reference) AND (TimeStmp = :TimeStamp)";
                break;
            case ReferenceId.CustomerNumber:
                query = "AND (Reference = '2') AND (CustomerNumber = :Reference) AND (TimeStmp = :TimeStamp)";
                break;
            case ReferenceId.LicensePlate:
                query = "AND (Reference = '3') AND (VehicleRegistration = :Reference) AND (TimeStmp = :TimeStamp)";
                break;
            case ReferenceId.Fgst:
                query = "AND (Reference = '4') AND (VehicleIdentification = :Reference) AND (TimeStmp = :TimeStamp)";
                break;
            case ReferenceId.OrderNumber:
                query = "AND (Reference = '5') AND (OrderNumber = :Reference) AND (Position = :Position)";
                break;
            case ReferenceId.Msgnr:
                query =
                    "AND (Reference = 'M') AND (VehicleIdentification = :Reference) AND (TimeStmp = :TimeStamp)";
                break;
        }

        return query;
    }

    /// <summary>
    /// Returns the body of the reference condition for wildcard searches. It has no leading AND,
    /// because the caller puts it directly after the optional DId or TypeId prefix. The Reference
    /// id only tests the code and has no :Reference placeholder. Other ids give an empty string.
    /// </summary>
    private static string QueryLikeReference(ReferenceId referenceId)
    {
        var query = string.Empty;
        switch (referenceId)
        {
            case ReferenceId.Kba:
                query = " (Reference = '1') AND (VehicleKBA LIKE :Reference)";
                break;
            case ReferenceId.CustomerNumber:
                query = " (Reference = '2') AND (CustomerNumber LIKE :Reference)";
                break;
            case ReferenceId.LicensePlate:
                query = " (Reference = '3') AND (VehicleRegistration LIKE :Reference)";
                break;
            case ReferenceId.Fgst:
                query = " (Reference = '4') AND (VehicleIdentification LIKE :Reference)";
                break;
            case ReferenceId.OrderNumber:
                query = " (Reference = '5') AND (OrderNumber LIKE :Reference)";
                break;
            case ReferenceId.Msgnr:
                query = " (Reference = 'M') AND (VehicleIdentification LIKE :Reference)";
                break;
            case ReferenceId.Reference:
                query = " (Reference = 'K')";
                break;
        }

        return query;
    }

    /// <summary>
    /// Adds the time or position limit to QueryLikeReference's text, closes the parenthesis that
    /// the caller opened, and may put ORDER BY after it. If the id is not OrderNumber: 0 ticks
    /// means no time limit, 1 tick means newest first, and any other value means rows at or after
    /// the timestamp. For OrderNumber: position -2 means all positions, -1 means a sort with no
    /// filter, and any other value means that exact position.
    /// </summary>
    private static string QueryLikeReferenceTimePos(ReferenceId referenceId, QueryService queryService, int position,
        DateTime timeStamp)
    {
        string query = QueryLikeReference(referenceId);

        if (referenceId != ReferenceId.OrderNumber)
        {
            if (timeStamp.Ticks == 0)
            {
                query += ")";
            }
            else if (timeStamp.Ticks == 1)
            {
                query += ") ORDER BY TimeStmp DESC";
            }
            else
            {
                query += " AND (TimeStmp >= :TimeStamp))";
            }
        }
        else if (position == -2)
        {
            query += ")";
        }
        else if (position == -1)
        {
            // With TypeId "00000" searches, the sort is by time. Otherwise it is by OrderNumber
            // and then by Position descending. Only Position is sorted descending.
            if (queryService == QueryService.TypeIdDid)
            {
                query += ") ORDER BY TimeStmp DESC";
            }
            else
            {
                query += ") ORDER BY OrderNumber, Position DESC";
            }
        }
        else
        {
            query += " AND (Position = :Position))";
        }

        return query;
    }

    /// <summary>
    /// Same as QueryExactReferenceTimePos, but without the timestamp condition. Order numbers still
    /// need the exact Position.
    /// </summary>
    private static string QueryReferencePos(ReferenceId referenceId)
    {
        string query = string.Empty;
        switch (referenceId)
        {
            case ReferenceId.Kba:
                query = "AND (Reference = '1') AND (VehicleKBA = :Reference)";
                break;
            case ReferenceId.CustomerNumber:
                query = "AND (Reference = '2') AND (CustomerNumber = :Reference)";
                break;
            case ReferenceId.LicensePlate:
                query = "AND (Reference = '3') AND (VehicleRegistration = :Reference)";
                break;
            case ReferenceId.Fgst:
                query = "AND (Reference = '4') AND (VehicleIdentification = :Reference)";
                break;
            case ReferenceId.OrderNumber:
                query = "AND (Reference = '5') AND (OrderNumber = :Reference) AND (Position = :Position)";
                break;
            case ReferenceId.Msgnr:
                query =
                    "AND (Reference = 'M') AND (VehicleIdentification = :Reference)";
                break;
        }

        return query;
    }

    /// <summary>
    /// Maps one row from the shared nineteen-column SELECT into a new transfer object by ordinal
    /// position. Ordinals 0 to 18 follow the SELECT list exactly, so adding or reordering columns
    /// there means changing these indexes too.
    /// </summary>
    private IDataTransferObject ReadDataTransferObject(IDataRecord reader)
    {
        var result = m_DatabaseAdapter.TransferFactory.GetDataTransferObject();
        result.Id = reader.GetInt32(0);
        result.Version = reader.GetString(1);
        result.DId = reader.GetString(2);
        result.TypeId = reader.GetString(3);
        result.DLoc = reader.GetString(4);
        result.TimeStamp = reader.GetDateTime(5);
        result.Operation = reader.GetString(6).ToOperation();
        result.ReferenceId = reader.GetString(7).ToReferenceId();
        result.VehicleKba = reader.GetString(8);
        result.CustomerNumber = reader.GetString(9);
        result.VehicleRegistration = reader.GetString(10);
        result.VehicleIdentification = reader.GetString(11);
        // OrderNumber and Result are the only text columns checked for DBNull here. A null in the
        // other columns read with GetString throws.
        if (!reader.IsDBNull(12))
        {
            result.OrderNumber = reader.GetString(12);
        }

        result.Position = reader.GetInt32(13);
        if (!reader.IsDBNull(14))
        {
            result.Result = reader.GetString(14);
        }

        int length = reader.GetInt32(15);
        result.DataLength = length;
        string dataType = reader.GetString(16);
        // A stored type code of exactly one character is cast straight to the enum. Anything else,
        // such as an empty string or "AB", falls back to String.
        if (!string.IsNullOrEmpty(dataType) && dataType.Length == 1)
        {
            result.DataType = (DataType)dataType[0];
        }
        else
        {
            result.DataType = DataType.String;
        }

        result.Data = reader.GetString(17);

        // The blob column is only read for non-String types, which leaves BlobData unset for
        // String rows.
        if (result.DataType != DataType.String)
        {
            // A null buffer makes GetBytes return the field's total length without copying. That
            // length then sizes the array for the second call, which copies the bytes.
            long blobLength = reader.GetBytes(18, 0, null, 0, 1);
            if (blobLength > 0)
            {
                result.BlobData = new byte[blobLength];
                reader.GetBytes(18, 0, result.BlobData, 0, (int)blobLength);
            }
        }

        return result;
    }

    /// <summary>
    /// Converts each non-blob row with a positive DataLength. It decodes the row's OpaqueData bytes
    /// as UTF-16 little-endian text, writes the result to Data, and marks the row with type 'D'.
    /// Rows with DataLength 0 or less keep their new columns empty.
    /// </summary>
    private void UpdateData(TurboDBConnection con)
    {
        using var command = con.CreateCommand();
        command.CommandText = @"SELECT ID, DataLength, OpaqueData FROM [Data] WHERE Blob = false";
        using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
        while (reader.Read())
        {
            int id = reader.GetInt32(0);
            int length = reader.GetInt32(1);
            if (length > 0)
            {
                try
                {
                    // The length argument is ignored when the buffer is null, so byteLength is the
                    // full field size. DataLength only decides whether the row is converted at
                    // all.
                    long byteLength = reader.GetBytes(2, 0, null, 0, length);
                    byte[] data = new byte[byteLength];
                    reader.GetBytes(2, 0, data, 0, (int)byteLength);
                    // Encoding.Unicode turns every two bytes into one character. For example, 10
                    // bytes give a 5-character string.
                    string result = System.Text.Encoding.Unicode.GetString(data);

                    using var command1 = con.CreateCommand();
                    command1.CommandText = @"UPDATE [Data] set DataType = 'D', Data = :Data WHERE Id = :Id";
                    command1.Parameters.AddWithValue("Data", result);
                    command1.Parameters.AddWithValue("Id", id);
                    // A missing row only produces a log entry and the loop continues. An exception
                    // is logged and rethrown, which ends the upgrade.
                    if (command1.ExecuteNonQuery() != 1)
                    {
                        m_Logger.Error($"Can't update data for id={id}");
                    }
                }
                catch (Exception exception)
                {
                    m_Logger.Error($"Can't update data for id={id}: {exception}");
                    throw;
                }
            }
        }
    }
}
