using System.Text;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Adapter;

public interface IDbDataAdapter
{
    /// <summary>
    /// Returns null when no stored record matches the reference, so callers must check.
    /// </summary>
    IDataTransferObject? ComplementReference(IMilanixReference reference);

    int Delete(IDataTransferObject data);

    /// <summary>
    /// did and dloc may be null. The record is picked by reference, position and timestamp.
    /// </summary>
    IDataTransferObject? GetByReference(string? did, string? dloc, ReferenceId referenceId, string referenceValue,
        int position, DateTime timestamp);

    IDataTransferObject? GetByTypeReference(string typeId, string? dloc, ReferenceId referenceId,
        string referenceValue, int position, DateTime timestamp);

    int GetMaxId();

    int Insert(IDataTransferObject data);

    /// <summary>
    /// May return null when no record has this dataId.
    /// </summary>
    IDataTransferObject? Read(int dataId);

    IEnumerable<IDataTransferObject> RunDataStorageQuery(string did, ReferenceId referenceId,
        string referenceValue, int position, DateTime timestamp);

    bool UpgradeSchema(DatabaseSchema targetSchema, Encoding encoding);
}
