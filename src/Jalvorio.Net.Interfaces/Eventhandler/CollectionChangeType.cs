namespace Jalvorio.Net.Interfaces.Eventhandler;

/// <summary>
/// How the service context collection changed.
/// </summary>
public enum CollectionChangeType
{
    /// <summary>
    /// Add is zero, the value of a default change type.
    /// </summary>
    Add,
    Remove,
    Reset,
    Update
}
