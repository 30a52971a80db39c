// Stand-in for Dataweb's TurboDB (Dataweb.TurboDBManaged), handing on to SQLite through Microsoft.Data.Sqlite.
// Names come with or without the ':' prefix; SQLite binds both to ":Name" in the SQL.
using Microsoft.Data.Sqlite;

namespace Dataweb.TurboDBManaged;

public class TurboDBParameterCollection
{
    private readonly SqliteParameterCollection m_Parameters;

    internal TurboDBParameterCollection(SqliteParameterCollection parameters)
    {
        m_Parameters = parameters;
    }

    public void Add(TurboDBParameter parameter) => AddWithValue(parameter.ParameterName, parameter.Value);

    // a null value is stored as SQL NULL
    public void AddWithValue(string parameterName, object? value) => m_Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
}
