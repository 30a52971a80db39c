/*
 * Wraps one IPv4 UDP socket bound to a given local endpoint with address reuse. It owns a
 * 1024-byte receive buffer and the pending-receive flag that BroadcastSender checks and updates.
 * Close sets Socket to null so that callers can detect a closed broadcaster.
 */
using System.Net;
using System.Net.Sockets;

namespace Jalvorio.Net.Broadcast
{
    internal class Broadcaster
    {
        private const int BufferSize = 1024;

        internal Broadcaster(IPEndPoint endpoint)
        {
            LocalEndPoint = endpoint;
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Only non-loopback addresses get broadcast enabled. Loopback-bound instances keep
            // UseBroadcast false and send unicast.
            if (!IPAddress.IsLoopback(endpoint.Address))
            {
                Socket.EnableBroadcast = true;
                UseBroadcast = true;
            }

            try
            {
                Socket.Bind(endpoint);
            }
            catch
            {
                // The socket is disposed before rethrowing, so a failed bind does not leave an
                // open socket behind.
                Socket.Dispose();
                throw;
            }
            Response = new byte[BufferSize];
            WaitingForReceive = false;
        }

        internal IPEndPoint LocalEndPoint { get; }
        /// <summary>
        /// Reused for every receive. Each datagram is decoded before the next receive is armed.
        /// </summary>
        internal byte[] Response { get; }
        internal Socket Socket { get; private set; }
        internal bool UseBroadcast { get; }
        internal bool WaitingForReceive { get; set; }

        public override string ToString()
        {
            return $"{LocalEndPoint},{UseBroadcast},{WaitingForReceive}";
        }

        internal void Close()
        {
            if (Socket != null)
            {
                Socket socket = Socket;
                // Cleared before closing so that concurrent readers see null rather than a
                // disposed socket.
                Socket = null;
                socket.Close();
                socket.Dispose();
            }
        }
    }
}
