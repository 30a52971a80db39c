using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Domain;

/// <summary>
/// An instance of Jalvorio.Net on the LAN, as the status page shows it.
/// </summary>
public interface IJalvorioData
{
    string ActiveSymbol { get; }

    string HostName { get; }

    /// <summary>
    /// May be null, while IPAddressesFormatted is never null.
    /// </summary>
    string? IPAddresses { get; }

    string IPAddressesFormatted { get; }

    bool IsActive { get; set; }

    bool IsDead { get; }

    bool IsProxy { get; set; }

    DateTime LastDetected { get; }

    string LastDetectedAsString { get; }

    bool OurInstance { get; }

    string ProxyIPAddresses { get; set; }

    Role Role { get; set; }

    string RoleAsString { get; }

    string Url { get; }

    string Version { get; set; }

    void Update(IJalvorioData update);
}
