using System.Collections.Immutable;
using Jalvorio.Net.Interfaces.Collections;
using System.Collections.ObjectModel;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainCollections;

/// <summary>
/// Keyed by KeyUc; every public key lookup upper-cases its argument first, and each access goes
/// through m_Guard.
/// </summary>
public sealed class ServiceContextCollection() : KeyedCollection<string, IServiceContext>(), IContextCollection
{
    /// <summary>
    /// Raised after the collection changed.
    /// </summary>
    public event EventHandler<ContextCollectionChangedEventArgs>? Changed;

    /// <summary>
    /// Return our <see cref="Items"/> list as
    /// immutable array.
    /// </summary>
    /// <returns><see cref="ImmutableArray{IServiceContext}"/></returns>
    public ImmutableArray<IServiceContext> ToImmutableArray()
    {
        using var guard = m_Guard.EnterScope();
        // Returns a copy so callers can iterate without holding the guard.
        return [.. Items];
    }

    public new IServiceContext this[string key]
    {
        get
        {
            using var guard = m_Guard.EnterScope();
            // Throws KeyNotFoundException when no context has this key.
            return base[key.ToUpper()];
        }
    }

    /// <summary>
    /// Hides <see cref="KeyedCollection{TKey,TItem}.Remove(TKey)"/>
    /// </summary>
    /// <param name="key"><see cref="IServiceTransferObject.KeyUc"/> Key</param>
    /// <returns><c>True</c> if item removed, <c>False</c> if not.</returns>
    /// <remarks>
    /// The key is upper-cased here so callers don't need to know
    /// how the collection stores its keys.
    /// </remarks>
    public new bool Remove(string key)
    {
        using var guard = m_Guard.EnterScope();
        return base.Remove(key.ToUpper());
    }

    /// <summary>
    /// Hides <see cref="KeyedCollection{TKey,TItem}.Contains(TKey)"/>.
    /// </summary>
    /// <param name="key"><see cref="IServiceTransferObject.KeyUc"/> Key</param>
    /// <returns><c>True</c> if contains or exists, <c>False</c> if not</returns>
    public new bool Contains(string key)
    {
        using var guard = m_Guard.EnterScope();
        return base.Contains(key.ToUpper());
    }

    /// <summary>
    /// Hides <see cref="Collection{T}.Add(T)"/>, so that the index at the end is taken under the lock.
    /// </summary>
    /// <param name="context"><see cref="IServiceContext"/></param>
    public new void Add(IServiceContext context)
    {
        using var guard = m_Guard.EnterScope();
        base.Add(context);
    }

    /// <summary>
    /// Remove and Add run under one held guard, so other threads never see the key missing. Returns
    /// whether an older entry was replaced; Remove and Add events are raised while the guard is
    /// held.
    /// </summary>
    public bool Update(IServiceContext context)
    {
        using var guard = m_Guard.EnterScope();
        var removed = Remove(context.KeyUc);
        Add(context);
        return removed;
    }

    /// <summary>
    /// Overrides <see cref="Collection{T}.ClearItems()"/>.
    /// </summary>
    protected override void ClearItems()
    {
        // Changed is raised after the guard is released, so handlers do not run under the lock.
        using (m_Guard.EnterScope())
            base.ClearItems();
        OnChanged(CollectionChangeType.Reset, null, null);
    }

    /// <summary>
    /// Overrides <see cref="KeyedCollection{TKey,TItem}.GetKeyForItem(TItem)"/>.
    /// </summary>
    /// <param name="item"><see cref="IServiceContext"/></param>
    /// <returns>The item's <see cref="IServiceTransferObject.KeyUc"/>.</returns>
    protected override string GetKeyForItem(IServiceContext item)
    {
        using var guard = m_Guard.EnterScope();
        return item.KeyUc;
    }
    
    protected override void InsertItem(int index, IServiceContext newItem)
    {
        using (m_Guard.EnterScope())
            base.InsertItem(index, newItem);
        OnChanged(CollectionChangeType.Add, newItem, null);
    }
    
    protected override void RemoveItem(int index)
    {
        IServiceContext? oldItem;
        using (m_Guard.EnterScope())
        {
            // Taken before removal so the event can report the removed context.
            oldItem = Items[index]; 
            base.RemoveItem(index);
        }
        OnChanged(CollectionChangeType.Remove, null, oldItem);
    }

    /// <summary>
    /// Overrides <see cref="Collection{T}.SetItem"/>
    /// </summary>
    /// <param name="index"></param>
    /// <param name="newItem"></param>
    protected override void SetItem(int index, IServiceContext newItem)
    {
        IServiceContext? oldItem;
        using (m_Guard.EnterScope())
        {
            oldItem = Items[index]; 
            base.SetItem(index, newItem);
        }
        OnChanged(CollectionChangeType.Update, newItem, oldItem);
    }

    private void OnChanged(CollectionChangeType change, IServiceContext? newItem, IServiceContext? oldItem) =>
        Changed?.Invoke(this, new ContextCollectionChangedEventArgs(change, newItem, oldItem));

    private readonly Lock m_Guard = new();
}
