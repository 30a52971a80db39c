// Stand-in for Dataweb's TurboDB (Dataweb.TurboDBManaged), handing on to SQLite through Microsoft.Data.Sqlite.
namespace Dataweb.TurboDBManaged;

public class TurboDBParameter(string parameterName, object? value)
{
    public string ParameterName { get; } = parameterName;

    public object? Value { get; } = value;
}
