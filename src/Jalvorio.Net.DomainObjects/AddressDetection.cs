using System;

namespace Jalvorio.Net.DomainObjects
{
    internal class AddressDetection
    {
        public string IPAddress { get; private set; }

        /// <summary>
        /// Used to determine whether other instances are still active
        /// </summary>
        public DateTime LastDetected { get; set; }

        /// <summary>
        /// Stores the address string as given; no format check is made here.
        /// </summary>
        internal AddressDetection(string ip, DateTime last)
        {
            IPAddress = ip;
            LastDetected = last;
        }
    }
}
