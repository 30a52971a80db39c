using Jalvorio.Net.Interfaces.Constants;

namespace Jalvorio.Net.Interfaces.Database;

/// <summary>
/// The database's own record: schema and upkeep times.
/// </summary>
public interface ISystemTransferObject
{
    bool Dirty { get; set; }

    int Id { get; set; }

    DateTime LastClosed { get; set; }

    DateTime LastOpened { get; set; }

    DateTime LastPacked { get; set; }

    /// <summary>
    /// Stored as int. Any int casts to this enum without error, even one with no name.
    /// </summary>
    DatabaseSchema Schema { get; set; }
}
