namespace Jalvorio.Net.Interfaces.Database;

/// <summary>
/// The stored data of a service (a DId/DLoc pair).
/// </summary>
public interface IServiceTransferObject
{
    string Description { get; set; }

    string DId { get; set; }

    string DLoc { get; set; }

    int DPrio { get; set; }

    int IdOfLastRecordSent { get; set; }

    int InputQuality { get; set; }

    /// <summary>
    /// DId and DLoc, each padded to 10, joined by '/'.
    /// </summary>
    string Key { get; }

    /// <summary>
    /// Key is always 21 characters. For example, "AB" and "X" give "AB" plus 8 spaces, then "/",
    /// then "X" plus 9 spaces. IContextCollection keys by KeyUc.
    /// </summary>
    string KeyUc { get; }

    int OutputQuality { get; set; }

    string ShortKey { get; }

    DateTime TimeOfLastLogin { get; set; }

    DateTime TimeOfLastLogout { get; set; }

    DateTime TimeOfLastRecordSent { get; set; }

    string Version { get; set; }
}
