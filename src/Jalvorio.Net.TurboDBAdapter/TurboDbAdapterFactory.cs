/*
 * Hands out table adapters that all wrap the IDatabaseAdapter given at construction. Nothing is
 * cached; every Get call builds a new adapter instance.
 */
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.TurboDBAdapter;

namespace Jalvorio.Net.TurboDbAdapter;

public class TurboDbAdapterFactory : IDatabaseAdapterFactory
{
    /// <summary>
    /// TurboDBAdapter builds a new factory on each GetDatabaseAdapterFactory call, passing itself
    /// here.
    /// </summary>
    private readonly IDatabaseAdapter m_DatabaseAdapter;

    public TurboDbAdapterFactory(IDatabaseAdapter adapter)
    {
        m_DatabaseAdapter = adapter;
    }

    public IDbContextAdapter GetContextAdapter()
    {
        return new TurboDBContextAdapter(m_DatabaseAdapter);
    }

    public IDbContextCollectionAdapter GetContextCollectionAdapter()
    {
        return new TurboDBContextCollectionAdapter(m_DatabaseAdapter);
    }

    public IDbDataAdapter GetDataAdapter()
    {
        return new TurboDBDataAdapter(m_DatabaseAdapter);
    }

    public IDbHeaderAdapter GetHeaderAdapter()
    {
        return new TurboDBHeaderAdapter(m_DatabaseAdapter);
    }

    public IDbMessageAdapter GetMessageAdapter()
    {
        return new TurboDBMessageAdapter(m_DatabaseAdapter);
    }

    public IDbSystemAdapter GetSystemAdapter()
    {
        return new TurboDbSystemAdapter(m_DatabaseAdapter);
    }
}
