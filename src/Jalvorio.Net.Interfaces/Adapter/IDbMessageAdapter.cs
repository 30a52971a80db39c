using System.Text;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Messages are only inserted. This adapter has no read.
/// </summary>
public interface IDbMessageAdapter
{
    int Insert(IMessageTransferObject message);

    bool UpgradeSchema(DatabaseSchema schema, Encoding encoding);
}
