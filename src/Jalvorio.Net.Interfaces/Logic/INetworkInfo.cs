/*
 * Reports local interface endpoints, all network addresses and broadcast endpoints. It raises
 * NetworkAddressChanged, which EnableNotification can switch on or off, and compares given
 * addresses against its own.
 */
using System.Net;
using System.Net.Sockets;

namespace Jalvorio.Net.Interfaces.Logic;

public interface INetworkInfo
{
    event EventHandler NetworkAddressChanged;

    bool EnableNotification { get; set; }

    List<IPEndPoint> LocalInterfaces { get; }

    // All Addresses
    List<IPAddress> NetworkAddresses { get; }

    List<IPEndPoint> NetworkBroadcastEndpoints { get; }

    /// <summary>
    /// The address argument is nullable, so implementations must handle null.
    /// </summary>
    bool IsLocalIP(IPAddress? address);

    bool WinsOverOwnIp(IPAddress? address);
}
