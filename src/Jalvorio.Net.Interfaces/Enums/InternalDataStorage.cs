namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The internal data storage switch; both settings models know two states.
/// </summary>
public enum InternalDataStorage
{
    None,
    Classic,

    /// <summary>
    /// Aliases for the newer settings model; Classic is the value that enables the internal
    /// storage.
    /// </summary>
    InMemory = None,
    Database = Classic
}
