/*
 * Keeps a shared list of internal data items by swapping in a new immutable list under a lock on
 * each add or remove, then raising CollectionChanged; Count and the lookups read the current list
 * without locking.
 */
using System.Collections.Immutable;
using System.Threading;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.DomainCollections;

public class JalvorioDataCollection : IJalvorioDataCollection
{
    public JalvorioDataCollection() => Collection = [];

    public event EventHandler? CollectionChanged;

    public void Add(IJalvorioInternalData jalvorio)
    {
        using (m_Guard.EnterScope())
            Collection = Collection.Add(jalvorio);
        // Raised after the lock is released, so handlers never run while holding it.
        OnCollectionChanged();
    }

    public void Remove(IJalvorioInternalData jalvorio)
    {
        // If the item is absent the list stays the same, yet the event below still fires.
        using (m_Guard.EnterScope())
            Collection = Collection.Remove(jalvorio);

        OnCollectionChanged();
    }

    public int Count => Collection.Count;

    public ImmutableList<IJalvorioInternalData> Collection { get; private set; }

    public IJalvorioInternalData? FindJalvorioByGuid(string guid) => 
        Collection.FirstOrDefault(i => i.Guid == guid);

    public IJalvorioInternalData? FindJalvorioByAddress(string ipAddress) =>
        Collection.FirstOrDefault(i => i.IsOurAddress(ipAddress));

    private void OnCollectionChanged() => CollectionChanged?.Invoke(this, EventArgs.Empty);

    private readonly Lock m_Guard = new();
}
