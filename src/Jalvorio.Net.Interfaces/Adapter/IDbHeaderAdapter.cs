using System.Text;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Stored headers, each linking a data record to its receiver.
/// </summary>
public interface IDbHeaderAdapter
{
    int Delete(int headerId);

    IHeaderTransferObject GetByServiceDLocPrioId(QueryService serviceType, string did, string dloc, int prio, int id);

    /// <summary>
    /// Finds the header id for the time the service last received a record.
    /// </summary>
    int GetIdOfLastRecordSent(string did, string dloc, DateTime timeOfLastRecordSent);

    int GetMaxId();

    int Insert(IHeaderTransferObject header);

    int Update(IHeaderTransferObject header);

    bool UpgradeSchema(DatabaseSchema targetSchema, Encoding encoding);
}
