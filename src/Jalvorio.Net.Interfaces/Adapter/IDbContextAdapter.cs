using System.Text;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Insert and Update take IServiceTransferObject, so only the stored part of a context is written.
/// </summary>
public interface IDbContextAdapter
{
    int Insert(IServiceTransferObject context);

    IServiceContext[] ReadAll();

    int Update(IServiceTransferObject context);

    bool UpgradeSchema(DatabaseSchema schema, Encoding encoding);
}
