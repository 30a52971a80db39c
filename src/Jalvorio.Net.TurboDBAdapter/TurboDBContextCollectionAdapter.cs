/*
 * Loads all stored service contexts into a context collection and writes a collection back. Both
 * directions go through the context adapter, which is fetched from the database adapter's factory
 * on every call.
 */
using System.Collections.Immutable;

using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.TurboDBAdapter;

public class TurboDBContextCollectionAdapter : IDbContextCollectionAdapter
{
    readonly IDatabaseAdapter m_DatabaseAdapter;

    public TurboDBContextCollectionAdapter(IDatabaseAdapter databaseAdapter)
    {
        m_DatabaseAdapter = databaseAdapter;
    }

    /// <summary>
    /// Adds to contexts without clearing it first, so entries already present are handled however
    /// the collection's Add handles them.
    /// </summary>
    public void ReadContextCollection(IContextCollection contexts)
    {
        IServiceContext[] dbContexts = m_DatabaseAdapter.GetDatabaseAdapterFactory().GetContextAdapter().ReadAll();
        if (dbContexts != null)
        {
            foreach (IServiceContext context in dbContexts)
            {
                contexts.Add(context);
            }
        }
    }

    public void SaveContextCollection(IContextCollection contexts)
    {
        IDbContextAdapter dbAdapter = m_DatabaseAdapter.GetDatabaseAdapterFactory().GetContextAdapter();
        // The loop runs over a snapshot array rather than the live collection.
        ImmutableArray<IServiceContext> allContexts = contexts.ToImmutableArray();
        foreach (IServiceContext context in allContexts)
        {
            // Contexts with a null or empty DLoc are skipped and never written.
            if (!string.IsNullOrEmpty(context.DLoc))
            {
                // This is update-then-insert: a row count of zero means no row has this DId and
                // DLoc yet, so the context is inserted instead.
                if (dbAdapter.Update(context) == 0)
                {
                    dbAdapter.Insert(context);
                }
            }
        }
    }
}
