/*
 * Stores service contexts in the [Services] table of a TurboDB database, opening a new connection
 * from the database adapter's connection string for each call and disposing it before returning.
 * Rows are found by DId matched exactly and DLoc matched without regard to case, so Delete and
 * Update act on every row that matches that pair. Insert and Update first raise any timestamp
 * below a fixed floor up to that floor, and this changes the passed object itself. Read and
 * ReadAll turn each row into a service context through ReadServiceContext, which asks the transfer
 * factory for an object of the type derived from the row's DId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Dataweb.TurboDBManaged;

using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Infrastructure;

namespace Jalvorio.Net.TurboDBAdapter;

public class TurboDBContextAdapter : IDbContextAdapter
{
    readonly IDatabaseAdapter m_DatabaseAdapter;
    /// <summary>
    /// Lowest timestamp ever written to the database; FixTimeStamps replaces any earlier value,
    /// DateTime.MinValue included, with this one.
    /// </summary>
    readonly DateTime m_MinTime = new (1111, 11, 11, 11, 11, 11);

    public TurboDBContextAdapter(IDatabaseAdapter databaseAdapter)
    {
        m_DatabaseAdapter = databaseAdapter;
    }

    /// <summary>
    /// Returns the number of rows removed, which is zero when nothing matches. UPPER is applied to
    /// both sides of the DLoc test, so a stored "abc" is deleted when "ABC" is passed.
    /// </summary>
    public int Delete(IServiceTransferObject context)
    {
        using (TurboDBConnection connection = new(m_DatabaseAdapter.ConnectionString))
        {
            connection.Open();
            using TurboDBCommand cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM [Services] WHERE (DId = :DId AND UPPER(DLoc) = UPPER(:DLoc))";
            cmd.Parameters.AddWithValue("DId", context.DId);
            cmd.Parameters.AddWithValue("DLoc", context.DLoc);
            return cmd.ExecuteNonQuery();
        }
    }

    public int Insert(IServiceTransferObject context)
    {
        using (TurboDBConnection connection = new(m_DatabaseAdapter.ConnectionString))
        {
            connection.Open();
            using TurboDBCommand cmd = connection.CreateCommand();
            // The clamp runs before the parameters are bound, so the clamped values are the ones
            // written. The caller's object keeps those clamped values after the call.
            FixTimeStamps(context);
            cmd.CommandText = "INSERT INTO [Services] (DId, DLoc, TimeOfLastLogin, TimeOfLastLogout, DPrio, OutputQuality, InputQuality, TimeOfLastRecordSent, IdOfLastRecordSent, Description)" +
                            "VALUES (:DId, :DLoc, :TimeOfLastLogin, :TimeOfLastLogout, :DPrio, :OutputQuality, :InputQuality, :TimeOfLastRecordSent, :IdOfLastRecordSent, :Description)";
            cmd.Parameters.AddWithValue("DId", context.DId);
            cmd.Parameters.AddWithValue("DLoc", context.DLoc);
            cmd.Parameters.AddWithValue("TimeOfLastLogin", context.TimeOfLastLogin);
            cmd.Parameters.AddWithValue("TimeOfLastLogout", context.TimeOfLastLogout);
            cmd.Parameters.AddWithValue("DPrio", context.DPrio);
            cmd.Parameters.AddWithValue("OutputQuality", context.OutputQuality);
            cmd.Parameters.AddWithValue("InputQuality", context.InputQuality);
            cmd.Parameters.AddWithValue("TimeOfLastRecordSent", context.TimeOfLastRecordSent);
            cmd.Parameters.AddWithValue("IdOfLastRecordSent", context.IdOfLastRecordSent);
            cmd.Parameters.AddWithValue("Description", context.Description);
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null when no row matches, or when the factory yields no object for the DId's service
    /// type. If several rows match, each pass of the loop overwrites context, so the last row read
    /// is the one returned.
    /// </summary>
    public IServiceContext? Read(string did, string dloc)
    {
        using (TurboDBConnection connection = new(m_DatabaseAdapter.ConnectionString))
        {
            connection.Open();
            IServiceContext? context = null;
            using TurboDBCommand cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM [Services] WHERE (DId = :DId AND UPPER(DLoc) = UPPER(:DLoc))";
            cmd.Parameters.AddWithValue("DId", did);
            cmd.Parameters.AddWithValue("DLoc", dloc);

            using TurboDBDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                context = ReadServiceContext(reader);
            }
            return context;
        }
    }

    /// <summary>
    /// Rows whose DId maps to no context object are dropped, so the array can be shorter than the
    /// table. An empty table gives an empty array, not null.
    /// </summary>
    public IServiceContext[] ReadAll()
    {
        using (TurboDBConnection connection = new(m_DatabaseAdapter.ConnectionString))
        {
            connection.Open();
            using TurboDBCommand cmd = connection.CreateCommand();
            List<IServiceContext> dbContexts = [];
            cmd.CommandText = "SELECT * FROM [Services]";

            using TurboDBDataReader reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
            while (reader.Read())
            {
                IServiceContext? context = ReadServiceContext(reader);
                if (context != null)
                {
                    dbContexts.Add(context);
                }
            }
            return dbContexts.ToArray();
        }
    }

    /// <summary>
    /// Returns the affected row count, and SaveContextCollection treats zero as "no such row" and
    /// falls back to Insert. DId and DLoc are used only to find the row and are never changed.
    /// </summary>
    public int Update(IServiceTransferObject context)
    {
        using (TurboDBConnection connection = new(m_DatabaseAdapter.ConnectionString))
        {
            connection.Open();
            using TurboDBCommand cmd = connection.CreateCommand();
            FixTimeStamps(context);
            cmd.CommandText =
                "UPDATE [Services] SET TimeOfLastLogin = :TimeOfLastLogin, TimeOfLastLogout = :TimeOfLastLogout, " +
                    "DPrio = :DPrio, OutputQuality = :OutputQuality, InputQuality = :InputQuality, TimeOfLastRecordSent = :TimeOfLastRecordSent, " +
                    "IdOfLastRecordSent = :IdOfLastRecordSent, Description = :Description " +
                "WHERE (DId = :DId AND UPPER(DLoc) = UPPER(:DLoc))";
            cmd.Parameters.AddWithValue("TimeOfLastLogin", context.TimeOfLastLogin);
            cmd.Parameters.AddWithValue("TimeOfLastLogout", context.TimeOfLastLogout);
            cmd.Parameters.AddWithValue("DPrio", context.DPrio);
            cmd.Parameters.AddWithValue("OutputQuality", context.OutputQuality);
            cmd.Parameters.AddWithValue("InputQuality", context.InputQuality);
            cmd.Parameters.AddWithValue("TimeOfLastRecordSent", context.TimeOfLastRecordSent);
            cmd.Parameters.AddWithValue("IdOfLastRecordSent", context.IdOfLastRecordSent);
            cmd.Parameters.AddWithValue("Description", context.Description);
            cmd.Parameters.AddWithValue("DId", context.DId);
            cmd.Parameters.AddWithValue("DLoc", context.DLoc);
            return cmd.ExecuteNonQuery();
        }
    }
#pragma warning disable CA1822 // Member als statisch markieren
    public bool UpgradeSchema(DatabaseSchema schema, Encoding encoding)
    {
        return true;
    }
#pragma warning restore CA1822 // Member als statisch markieren

    /// <summary>
    /// Reads by column position, so for SELECT * to line up the table's columns must be in the
    /// order DId, DLoc, TimeOfLastLogin, TimeOfLastLogout, DPrio, OutputQuality, InputQuality,
    /// TimeOfLastRecordSent, IdOfLastRecordSent, Description. Under SequentialAccess the columns
    /// must also be read in ascending order, which the strictly increasing ordinals below keep.
    /// </summary>
    IServiceContext? ReadServiceContext(IDataRecord reader)
    {
        string DId = reader.GetString(0); // we need DId early to determine service type
        // When the factory returns null, no further columns are read and null goes back to the
        // caller.
        IServiceContext? context = m_DatabaseAdapter.TransferFactory.GetServiceContextObject(DId.GetServiceType());
        if (context != null)
        {
            context.DId = DId;
            context.DLoc = reader.GetString(1);
            context.TimeOfLastLogin = reader.GetDateTime(2);
            context.TimeOfLastLogout = reader.GetDateTime(3);
            context.DPrio = reader.GetInt32(4);
            context.OutputQuality = reader.GetInt32(5);
            context.InputQuality = reader.GetInt32(6);
            context.TimeOfLastRecordSent = reader.GetDateTime(7);
            context.IdOfLastRecordSent = reader.GetInt32(8);
            context.Description = reader.GetString(9);
        }
        return context;
    }

    /// <summary>
    /// Each of the three timestamps is checked on its own. For example, a login time of
    /// DateTime.MinValue becomes m_MinTime, while a logout time later than the floor is left
    /// unchanged.
    /// </summary>
    void FixTimeStamps(IServiceTransferObject context)
    {
        if (context.TimeOfLastLogin < m_MinTime)
        {
            context.TimeOfLastLogin = m_MinTime;
        }
        if (context.TimeOfLastLogout < m_MinTime)
        {
            context.TimeOfLastLogout = m_MinTime;
        }
        if (context.TimeOfLastRecordSent < m_MinTime)
        {
            context.TimeOfLastRecordSent = m_MinTime;
        }
    }
}
