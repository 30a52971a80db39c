namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Supplies one adapter per stored kind: context, context collection, data, header, message and
/// system record.
/// </summary>
public interface IDatabaseAdapterFactory
{
    IDbContextAdapter GetContextAdapter();

    IDbContextCollectionAdapter GetContextCollectionAdapter();

    IDbDataAdapter GetDataAdapter();

    IDbHeaderAdapter GetHeaderAdapter();

    IDbMessageAdapter GetMessageAdapter();

    IDbSystemAdapter GetSystemAdapter();
}
