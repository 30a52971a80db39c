using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

/// <summary>
/// The header every Milanix telegram starts with.
/// </summary>
public interface IMilanixHeader
{
    string DId { get; set; }

    string DLoc { get; set; }

    /// <summary>
    /// The telegram type, which is the header's first char; only "LSREB" are valid.
    /// </summary>
    HeaderId Id { get; set; }

    int Tag { get; set; }

    DateTime TimeStamp { get; set; }

    string Version { get; set; }
}
