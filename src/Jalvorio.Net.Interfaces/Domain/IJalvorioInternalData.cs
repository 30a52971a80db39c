namespace Jalvorio.Net.Interfaces.Domain;

/// <summary>
/// An instance of Jalvorio.Net found by discovery, with the addresses it was seen on.
/// </summary>
public interface IJalvorioInternalData : IJalvorioData
{
    /// <summary>
    /// A string, not System.Guid. It is matched by IJalvorioDataCollection.FindJalvorioByGuid.
    /// </summary>
    string Guid { get; set; }

    string LowestIpAddress { get; }

    bool IsOurAddress(string ipAddress);

    bool UpdateInfo(string? ipAddress, bool isActive);
}
