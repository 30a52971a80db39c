using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// The database's own record. Read may return null.
/// </summary>
public interface IDbSystemAdapter
{
    ISystemTransferObject? Read(int id);

    int Update(ISystemTransferObject systemInfo);
}
