using System.Text;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Opens, closes, rebuilds and upgrades the database. Cleanup uses the aging settings, and the
/// table adapters come from GetDatabaseAdapterFactory.
/// </summary>
public interface IDatabaseAdapter
{
    string ConnectionString { get; }

    string DataBaseName { get; }

    string OldDataBaseName { get; }

    ITransferFactory TransferFactory { get; }

    int Cleanup(IRuntimeSettings agingConfiguration);

    void CloseDatabase();

    IDatabaseAdapterFactory GetDatabaseAdapterFactory();

    DatabaseSchema OpenDatabase();

    void RebuildDatabase();

    bool UpgradeSchema(DatabaseSchema schema, Encoding encoding);
}
