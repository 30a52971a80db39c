// Stand-in for Dataweb's TurboDB (Dataweb.TurboDBManaged), handing on to SQLite through Microsoft.Data.Sqlite.
using System.Data;
using Microsoft.Data.Sqlite;

namespace Dataweb.TurboDBManaged;

public class TurboDBDataReader : IDataRecord, IDisposable
{
    private readonly SqliteDataReader m_Reader;

    internal TurboDBDataReader(SqliteDataReader reader)
    {
        m_Reader = reader;
    }

    public int FieldCount => m_Reader.FieldCount;
    public object this[int i] => m_Reader[i];
    public object this[string name] => m_Reader[name];

    public bool Read() => m_Reader.Read();
    public void Dispose() => m_Reader.Dispose();

    public bool GetBoolean(int i) => m_Reader.GetBoolean(i);
    public byte GetByte(int i) => m_Reader.GetByte(i);
    // an empty (NULL) blob has length 0, as the readers expect; SQLite would throw
    public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length) => m_Reader.IsDBNull(i) ? 0 : m_Reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
    public char GetChar(int i) => m_Reader.GetChar(i);
    public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length) => m_Reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
    public IDataReader GetData(int i) => m_Reader.GetData(i);
    public string GetDataTypeName(int i) => m_Reader.GetDataTypeName(i);
    public DateTime GetDateTime(int i) => m_Reader.GetDateTime(i);
    public decimal GetDecimal(int i) => m_Reader.GetDecimal(i);
    public double GetDouble(int i) => m_Reader.GetDouble(i);
    public Type GetFieldType(int i) => m_Reader.GetFieldType(i);
    public float GetFloat(int i) => m_Reader.GetFloat(i);
    public Guid GetGuid(int i) => m_Reader.GetGuid(i);
    public short GetInt16(int i) => m_Reader.GetInt16(i);
    public int GetInt32(int i) => m_Reader.GetInt32(i);
    public long GetInt64(int i) => m_Reader.GetInt64(i);
    public string GetName(int i) => m_Reader.GetName(i);
    public int GetOrdinal(string name) => m_Reader.GetOrdinal(name);
    public string GetString(int i) => m_Reader.GetString(i);
    public object GetValue(int i) => m_Reader.GetValue(i);
    public int GetValues(object[] values) => m_Reader.GetValues(values);
    public bool IsDBNull(int i) => m_Reader.IsDBNull(i);
}
