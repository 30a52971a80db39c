// Stand-in for Dataweb's TurboDB (Dataweb.TurboDBManaged), handing on to SQLite through Microsoft.Data.Sqlite.
// The "connection string" is the plain path of the database file, as with TurboDB.
using System.Data;
using Microsoft.Data.Sqlite;

namespace Dataweb.TurboDBManaged;

public class TurboDBConnection : IDisposable
{
    private readonly SqliteConnection m_Connection;

    public TurboDBConnection(string databasePath)
    {
        // a missing file is an error, not a new database; no pooling: Close really closes the file,
        // so it can be copied or replaced (DataEngine.PrepareDatabase)
        m_Connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false
        }.ToString());
    }

    public void Open() => m_Connection.Open();

    public void Close() => m_Connection.Close();

    public void CloseDatabase() => m_Connection.Close();

    public TurboDBCommand CreateCommand() => new(m_Connection.CreateCommand());

    public string[] GetTableNames()
    {
        var names = new List<string>();
        using var command = m_Connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
        using var reader = command.ExecuteReader();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names.ToArray();
    }

    public void CheckDatabase()
    {
        using var command = m_Connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        var result = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(0));
        if (result is not ["ok"]) throw new DataException($"Database {m_Connection.DataSource} is damaged: {string.Join("; ", result)}");
    }

    public void RepairDatabase(RepairOptions options)
    {
        // VACUUM rebuilds the whole file, which also compacts it
        using var command = m_Connection.CreateCommand();
        command.CommandText = "VACUUM";
        command.ExecuteNonQuery();
    }

    public void Dispose() => m_Connection.Dispose();
}
