/*
 * Tracks one peer instance: the IP addresses it was seen at, when each was last seen, whether it
 * reports itself active, and its role. UpdateInfo records sightings by refreshing or appending an
 * address entry. The read-only views (IPAddresses, LastDetected, IsDead, LowestIpAddress, Role)
 * are computed on each read by comparing stored timestamps with DateTime.Now against one shared
 * 28-second window. The instance flagged as our own is exempt from that expiry in IsDead, Role and
 * LowestIpAddress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DomainObjects
{
    public class JalvorioInternalData : IJalvorioInternalData
    {
        /// <summary>
        /// Seconds after a timestamp during which an address sighting or an activity mark still
        /// counts as current; every freshness check in the class uses it.
        /// </summary>
        private const double Timeout = 28;
        private bool m_Active;

        private readonly List<AddressDetection> m_AddressDetection;
        private readonly bool m_OurInstance;

        private Role m_Role;
        private DateTime m_LastActive;

        public JalvorioInternalData(string ipAddress, string? guid, string hostName, bool ourInstance)
        {
            Guid = guid ?? System.Guid.NewGuid().ToString();
            HostName = hostName;
            m_OurInstance = ourInstance;
            // The first address gets a very old timestamp, so it stays out of IPAddresses and does
            // not count as a recent sighting until UpdateInfo refreshes it.
            m_AddressDetection = [new AddressDetection(ipAddress, new DateTime(1111, 11, 11, 11, 11, 11))];
            m_LastActive = DateTime.MinValue;
            ProxyIPAddresses = Version = string.Empty;
        }

        public string Guid { get; set; }

        public string HostName { get; set; }

        public string? IPAddresses
        {
            get
            {
                string? addresses = null;
                foreach (var ad in m_AddressDetection.ToArray())
                {
                    if (!(ad.LastDetected.AddSeconds(Timeout) > DateTime.Now)) continue;

                    if (addresses is null) addresses = ad.IPAddress;
                    else addresses = addresses + ", " + ad.IPAddress;
                }

                return addresses ?? string.Empty;
            }
            set
            {
            }
        }

        public string IPAddressesFormatted => IPAddresses;

        public bool IsActive
        {
            // All three must hold: the flag was last set to true, that happened within the window,
            // and the instance is not dead. A single IsActive = true therefore lapses by itself 28
            // seconds later.
            get => m_Active && m_LastActive.AddSeconds(Timeout) > DateTime.Now && !IsDead;
            set
            {
                m_Active = value;

                // Only a true assignment restamps the activity time; false clears the flag but
                // keeps the old timestamp, which Role still reads.
                if (value) m_LastActive = DateTime.Now;
            }
        }

        public string ActiveSymbol => string.Empty;

        /// <summary>
        /// Dead means no address was seen within the window; our own instance is never dead,
        /// however old its sightings.
        /// </summary>
        public bool IsDead => LastDetected.AddSeconds(Timeout) < DateTime.Now && !OurInstance;

        public bool IsProxy { get; set; }

        public DateTime LastDetected
        {
            get
            {
                var max = new AddressDetection("", new DateTime(1111, 11, 11, 11, 11, 11));
                // Returns the newest timestamp over all entries, starting from the seed's old
                // date; if no entry was ever refreshed, that old date comes back and IsDead is
                // true for other instances.
                foreach (var ac in m_AddressDetection.ToArray().Where(ac => ac.LastDetected > max.LastDetected))
                    max = ac;

                return max.LastDetected;
            }
            set
            {
            }
        }

        public string LowestIpAddress
        {
            get
            {
                var low = IPAddress.Broadcast;
                foreach (var ad in m_AddressDetection.ToArray())
                {
                    // Other instances only offer addresses seen within the window; for our own
                    // instance every stored address is a candidate, the seed included.
                    if (!OurInstance) // for the other instances check if these are active
                        if (!(ad.LastDetected.AddSeconds(Timeout) > DateTime.Now))
                            continue;

                    if (string.IsNullOrEmpty(ad.IPAddress)) continue;

                    var address = IPAddress.Parse(ad.IPAddress);
                    if (Lower(address.GetAddressBytes(), low.GetAddressBytes()))
                        low = address;
                }

                return low.ToString();
            }
        }

        public string LastDetectedAsString => $"{LastDetected:g}";

        public bool OurInstance
        {
            get => m_OurInstance;
            set
            {
            }
        }

        public string ProxyIPAddresses { get; set; }

        public Role Role
        {
            get
            {
                if (m_LastActive.AddSeconds(Timeout) > DateTime.Now || OurInstance) return m_Role;

                // An expired instance whose role was never set is stored as Inactive, so it keeps
                // that role after becoming active again until Role is assigned.
                if (m_Role == Role.Undefined) m_Role = Role.Inactive;

                return m_Role;
            }
            set => m_Role = value;
        }

        public string RoleAsString => Role.ToString();

        public string Version { get; set; }

        public string Url => string.Empty;

        public void Update(IJalvorioData update)
        {
            HostName = update.HostName;
            IPAddresses = update.IPAddresses;
            IsActive = update.IsActive;
            IsProxy = update.IsProxy;
            LastDetected = update.LastDetected;
            OurInstance = update.OurInstance;
            ProxyIPAddresses = update.ProxyIPAddresses;
            Role = update.Role;
            Version = update.Version;
        }

        public bool IsOurAddress(string ipAddress)
        {
            return FindIP(ipAddress) is not null;
        }

        /// <summary>
        /// A null or empty address returns false. A known address has its time refreshed, and a new
        /// one is appended with the current time. isActive false never clears an existing active
        /// state.
        /// </summary>
        public bool UpdateInfo(string? ipAddress, bool isActive)
        {
            if (string.IsNullOrEmpty(ipAddress)) return false;

            var found = FindIP(ipAddress);

            if (found is null)
            {
                found = new AddressDetection(ipAddress, DateTime.Now);
                m_AddressDetection.Add(found);
            }
            else
            {
                found.LastDetected = DateTime.Now;
            }

            if (isActive) IsActive = true;

            return true;
        }

        private AddressDetection? FindIP(string ip)
        {
            return m_AddressDetection.ToArray().FirstOrDefault(ad => ad.IPAddress == ip);
        }

        private bool Lower(byte[] bytes1, byte[] bytes2)
        {
            var count = bytes1.Length;
            // When the byte counts differ, as with IPv6 against the IPv4 start value, this returns
            // false, so the address is never taken as lower.
            if (bytes2.Length != count) return count.Equals(bytes2.Length);

            // Equal-length addresses are compared from the most significant byte. The first
            // difference decides, and identical addresses are not lower.
            for (var i = 0; i < count; i++)
                if (bytes1[i] != bytes2[i]) return bytes1[i] < bytes2[i];

            return false;
        }
    }
}
