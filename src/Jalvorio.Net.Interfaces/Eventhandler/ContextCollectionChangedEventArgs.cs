using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Eventhandler;

/// <summary>
/// Both items are nullable; check each one before use, whatever the Change.
/// </summary>
public class ContextCollectionChangedEventArgs(CollectionChangeType change, IServiceContext? newItem, IServiceContext? oldItem) : EventArgs
{
    public CollectionChangeType Change { get; } = change;

    public IServiceContext? NewItem { get; } = newItem;

    public IServiceContext? OldItem { get; } = oldItem;
}
