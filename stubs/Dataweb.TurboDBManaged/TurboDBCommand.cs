// Stand-in for Dataweb's TurboDB (Dataweb.TurboDBManaged), handing on to SQLite through Microsoft.Data.Sqlite.
// Translates the TurboDB-only SQL that Jalvorio.Net sends: "SELECT TOP n ..." and "CURRENTRECORDID(table)".
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Dataweb.TurboDBManaged;

public class TurboDBCommand : IDisposable
{
    private static readonly Regex s_Top = new(@"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
    private static readonly Regex s_CurrentRecordId = new(@"CURRENTRECORDID\s*\(\s*\[?\w+\]?\s*\)", RegexOptions.IgnoreCase);
    private readonly SqliteCommand m_Command;

    internal TurboDBCommand(SqliteCommand command)
    {
        m_Command = command;
        Parameters = new TurboDBParameterCollection(command.Parameters);
    }

    public string CommandText { get; set; } = string.Empty;

    public TurboDBParameterCollection Parameters { get; }

    public int ExecuteNonQuery()
    {
        m_Command.CommandText = Translate(CommandText);
        return m_Command.ExecuteNonQuery();
    }

    public object ExecuteScalar()
    {
        m_Command.CommandText = Translate(CommandText);
        object? result = m_Command.ExecuteScalar();
        // TurboDB gives the record id as int, SQLite's last_insert_rowid() as long
        return s_CurrentRecordId.IsMatch(CommandText) && result is long id ? (int)id : result!;
    }

    public TurboDBDataReader ExecuteReader(CommandBehavior behavior)
    {
        m_Command.CommandText = Translate(CommandText);
        // the readers re-read columns (GetBytes length probe), so no sequential access
        return new TurboDBDataReader(m_Command.ExecuteReader(behavior & ~CommandBehavior.SequentialAccess));
    }

    public void Dispose() => m_Command.Dispose();

    private static string Translate(string sql)
    {
        sql = s_CurrentRecordId.Replace(sql, "last_insert_rowid()");
        Match top = s_Top.Match(sql);
        return top.Success ? $"SELECT {sql[top.Length..]} LIMIT {top.Groups[1].Value}" : sql;
    }
}
