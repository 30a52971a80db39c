using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.NetworkInfo
{
    /// <summary>
    /// This machine's IPv4 addresses and the UDP endpoints (port 23232) the broadcast sender binds.
    /// </summary>
    public class NetworkInfo : INetworkInfo
    {
        /// <summary>
        /// The same port is used both for the bound local endpoints and for the broadcast
        /// destination.
        /// </summary>
        private const int Port = 23232;
        private bool m_EnableNotification;

        public event EventHandler? NetworkAddressChanged;

        public bool EnableNotification
        {
            get { return m_EnableNotification; }
            set
            {
                // This guard keeps the handler subscribed at most once. NetworkChange is static,
                // so setting this false is the only way to drop the reference it holds to this
                // instance.
                if (m_EnableNotification != value)
                {
                    m_EnableNotification = value;
                    if (value)
                    {
                        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                    }
                    else
                    {
                        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                    }
                }
            }
        }

        // each own address and loopback; the wildcard one is needed on Linux to receive 255.255.255.255
        public List<IPEndPoint> LocalInterfaces =>
            [.. NetworkAddresses.Append(IPAddress.Loopback).Append(IPAddress.Any).Select(a => new IPEndPoint(a, Port))];

        /// <summary>
        /// The interfaces are queried again on every access. Only interfaces that are up are used,
        /// and only IPv4 non-loopback addresses. The list is empty when no such address exists.
        /// </summary>
        public List<IPAddress> NetworkAddresses =>
            [.. NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))];

        // where the sender broadcasts its requests: 255.255.255.255, or the address set in JALVORIO_BROADCAST_ADDRESS
        public List<IPEndPoint> NetworkBroadcastEndpoints =>
            [new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("JALVORIO_BROADCAST_ADDRESS") ?? IPAddress.Broadcast.ToString()), Port)];

        public bool IsLocalIP(IPAddress? address)
        {
            if (address == null)
            {
                return false;
            }
            // An IPv4-mapped IPv6 address, such as one from a dual-mode socket, is converted
            // first. Without this it would never equal an entry of the IPv4-only list.
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            return IPAddress.IsLoopback(address) || NetworkAddresses.Contains(address);
        }

        // true if address is lower than our lowest address, bytewise as JalvorioInternalData.LowestIpAddress compares
        public bool WinsOverOwnIp(IPAddress? address)
        {
            if (address == null)
            {
                return false;
            }
            byte[] lowest = IPAddress.Broadcast.GetAddressBytes();
            foreach (IPAddress own in NetworkAddresses)
            {
                if (Lower(own.GetAddressBytes(), lowest))
                {
                    lowest = own.GetAddressBytes();
                }
            }
            return Lower(address.GetAddressBytes(), lowest);
        }

        private static bool Lower(byte[] bytes1, byte[] bytes2)
        {
            // Addresses of different lengths are never lower, so an IPv6 address never wins. For
            // equal lengths, the bytewise comparison in network order matches numeric order.
            return bytes1.Length == bytes2.Length && bytes1.AsSpan().SequenceCompareTo(bytes2) < 0;
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            NetworkAddressChanged?.Invoke(this, e);
        }
    }
}
