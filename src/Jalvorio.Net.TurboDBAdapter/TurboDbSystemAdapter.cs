/*
 * Reads and updates rows of the SysInfo table, which TurboDBAdapter uses for the schema, pack,
 * open and close times and the Dirty flag. Each call opens its own connection from the owning
 * adapter's ConnectionString. Rows become objects from the adapter's TransferFactory.
 */
using System.Data;
using Dataweb.TurboDBManaged;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.TurboDbAdapter;

public class TurboDbSystemAdapter : IDbSystemAdapter
{
    private readonly IDatabaseAdapter m_DatabaseAdapter;

    public TurboDbSystemAdapter(IDatabaseAdapter databaseAdapter)
    {
        m_DatabaseAdapter = databaseAdapter;
    }

    public ISystemTransferObject? Read(int id)
    {
        using var con = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        con.Open();
        ISystemTransferObject? res = null;

        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Schema, LastPacked, LastOpened, LastClosed, Dirty FROM [SysInfo] WHERE (Id = :Id)";
            cmd.Parameters.AddWithValue("Id", id);
            // With no match null is returned, which TurboDBAdapter treats as no system row; if
            // several rows matched, the loop keeps the last.
            using var reader = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
            while (reader.Read()) res = ReadSystemTransferObject(reader);
            return res;
        }
    }

    /// <summary>
    /// Returns the affected row count, 0 when no row has that Id; TurboDBAdapter.UpgradeSchema
    /// counts only exactly 1 as success.
    /// </summary>
    public int Update(ISystemTransferObject systemInfo)
    {
        using var con = new TurboDBConnection(m_DatabaseAdapter.ConnectionString);
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE [SysInfo] SET Schema = :Schema, LastPacked = :LastPacked, LastOpened = :LastOpened, LastClosed = :LastClosed, Dirty = :Dirty WHERE (Id = :Id)";
        cmd.Parameters.AddWithValue("Id", systemInfo.Id);
        // Stored as the enum's int value and cast back in ReadSystemTransferObject.
        cmd.Parameters.AddWithValue("Schema", (int)systemInfo.Schema);
        cmd.Parameters.AddWithValue("LastPacked", systemInfo.LastPacked);
        cmd.Parameters.AddWithValue("LastOpened", systemInfo.LastOpened);
        cmd.Parameters.AddWithValue("LastClosed", systemInfo.LastClosed);
        cmd.Parameters.AddWithValue("Dirty", systemInfo.Dirty);
        return cmd.ExecuteNonQuery();
    }

    public bool UpgradeSchema(int schema, System.Text.Encoding encoding)
    {
        // Reports success without changing the SysInfo table.
        return true;
    }

    private ISystemTransferObject ReadSystemTransferObject(IDataRecord reader)
    {
        ISystemTransferObject dbObject = m_DatabaseAdapter.TransferFactory.GetSystemTransferObject();
        // Ordinals 0 to 5 follow the column order of the SELECT in Read; reordering either side
        // breaks the mapping.
        dbObject.Id = reader.GetInt32(0);
        dbObject.Schema = (DatabaseSchema)reader.GetInt32(1);
        dbObject.LastPacked = reader.GetDateTime(2);
        dbObject.LastOpened = reader.GetDateTime(3);
        dbObject.LastClosed = reader.GetDateTime(4);
        dbObject.Dirty = reader.GetBoolean(5);
        return dbObject;
    }
}
