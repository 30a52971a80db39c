// Stand-in for Dataweb's TurboDB (Dataweb.TurboDBManaged), handing on to SQLite through Microsoft.Data.Sqlite.
namespace Dataweb.TurboDBManaged;

public enum RepairOptions
{
    Compress
}
