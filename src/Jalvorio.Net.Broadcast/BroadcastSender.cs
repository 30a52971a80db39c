/*
 * Runs UDP peer discovery over every local address that INetworkInfo reports, using one
 * Broadcaster (a bound socket) per address. Each send builds a request carrying this instance's
 * GUID and a counter. It goes to the first broadcast endpoint, or to a fixed loopback port for
 * loopback-bound sockets. Each socket keeps one asynchronous receive pending: StartReceiver arms
 * it, EndReceiveBroadcast handles the datagram and arms it again while enabled, and DataReceived
 * is raised for every payload that lacks the own GUID. Enabling subscribes to address-change
 * notifications and rebuilds the broadcaster list through UpdateLists. m_Broadcasters is changed
 * under m_LockObject, and readers iterate over ToArray snapshots.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.Broadcast
{
    public class BroadcastSender : IBroadcastAdapter
   
    {
        private static readonly ILogger s_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Taken once from the first entry of NetworkBroadcastEndpoints at construction and not
        /// refreshed on address changes. It is the destination for every broadcaster with
        /// UseBroadcast set.
        /// </summary>
        private readonly IPEndPoint m_BroadcastEndPoint;
        /// <summary>
        /// The list of live broadcasters. Adds and removes happen under m_LockObject, while sends
        /// and callbacks copy it with ToArray so they can iterate without holding the lock.
        /// </summary>
        private readonly List<Broadcaster> m_Broadcasters;
        /// <summary>
        /// Destination for broadcasters bound to a loopback address, which send unicast because
        /// broadcast is not enabled on them.
        /// </summary>
        private readonly IPEndPoint m_LoopbackEndPoint;
        /// <summary>
        /// A random GUID per instance, embedded in every request. EndReceiveBroadcast drops any
        /// datagram containing it, so this instance ignores its own requests when they come back.
        /// </summary>
        private readonly string m_MyGuid;
        private readonly INetworkInfo m_NetworkInfo;
        private readonly Lock m_LockObject = new();
        /// <summary>
        /// Volatile because socket callback threads read it. It gates sending, re-arming of
        /// receives and most error handling, so errors raised after disabling are mostly not
        /// logged.
        /// </summary>
        private volatile bool m_Enabled = false;
        private byte[] m_Request;
        /// <summary>
        /// Incremented by every UpdateRequest call, the constructor's included. The constructor
        /// leaves it at 1, so the first request actually sent carries &gt;2&lt;.
        /// </summary>
        private uint m_SendCount = 0;
        /// <summary>
        /// Re-entrancy flag that makes a second address-change notification return early while an
        /// update is running.
        /// </summary>
        private bool m_UpdateInProcess;

        public BroadcastSender(INetworkInfo network)
        {
            try
            {
                s_Logger.Trace("> BroadcastSender ctor");

                m_NetworkInfo = network;
                m_Broadcasters = [];
                // Must be assigned before UpdateRequest runs on the next lines, because the
                // request text embeds the GUID.
                m_MyGuid = Guid.NewGuid().ToString();
                s_Logger.Info("BroadcastSender ctor: MyGuid=" + m_MyGuid);
                m_Request = UpdateRequest();

                // Throws if no broadcast endpoint is reported. The catch below logs the exception
                // and rethrows it, so construction fails. No broadcasters exist until Enabled is
                // set to true.
                m_BroadcastEndPoint = network.NetworkBroadcastEndpoints[0];
                m_LoopbackEndPoint = new IPEndPoint(IPAddress.Loopback, 23232);
            }

            catch (Exception ex)
            {
                s_Logger.Error($"BroadcastSender ctor: {ex}");
                throw;
            }
            s_Logger.Trace("< BroadcastSender ctor");
        }

        /// <summary>
        /// Raised on socket callback threads, with the receiving Socket as the sender.
        /// </summary>
        public event EventHandler<ReceiveEventArgs> DataReceived;

        public bool Enabled
        {
            get { return m_Enabled; }
            set
            {
                // Only an actual change of state acts, so setting true twice does not subscribe
                // the handler twice.
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    if (m_Enabled)
                    {
                        m_NetworkInfo.NetworkAddressChanged += NetworkAddressChanged;
                        s_Logger.Info("BroadcastSender: Enabled, (Re-)Starting broadcast receiver");
                        // Builds the broadcaster list from the current local interfaces and makes
                        // sure each broadcaster has a pending receive.
                        RestartAllReceivers();
                    }
                    else
                    {
                        // Sockets stay open here. A pending receive simply stops re-arming when it
                        // completes, because EndReceiveBroadcast checks m_Enabled.
                        m_NetworkInfo.NetworkAddressChanged -= NetworkAddressChanged;
                        s_Logger.Info("BroadcastSender: Disabled");
                    }
                }
            }
        }

        /// <summary>
        /// Sends one fresh request on each usable broadcaster. The sends are asynchronous and
        /// complete in EndSendTo.
        /// </summary>
        public void SendBroadcastRequest()
        {
            if (!m_Enabled)
            {
                return; // no active broadcasts
            }
            if (m_Broadcasters == null)
            {
                throw new ArgumentNullException(nameof(m_Broadcasters), "BroadcastSender: no local Interfaces");
            }

            Broadcaster[] broadcasters;
            lock (m_LockObject)
                broadcasters = m_Broadcasters.ToArray();
            if (broadcasters.Length == 0)
            {
                s_Logger.Warn("BroadcastSender.SendbroadcastRequest: m_Broadcasters are empty!");
            }

            // Rebuilt on every call so the counter advances; for example, the third call after
            // construction sends "... >4<".
            m_Request = UpdateRequest();
            string info = Encoding.ASCII.GetString(m_Request);
            foreach (Broadcaster broadcaster in broadcasters)
            {
                try
                {
                    // A null Socket means Close has already run on this broadcaster.
                    // Wildcard-bound entries are skipped too.
                    if (broadcaster.Socket == null || broadcaster.LocalEndPoint.Address.Equals(IPAddress.Any))
                    {
                        continue;
                    }

                    IPEndPoint ep = broadcaster.UseBroadcast ? m_BroadcastEndPoint : m_LoopbackEndPoint;
                    string bc = broadcaster.UseBroadcast ? "broadcast" : "unicast";
                    s_Logger.Trace($"BroadcastSender.SendBroadcastRequest: {bc} request '{info}' on interface {broadcaster.LocalEndPoint} to endpoint {ep}");
                    // The socket is passed as the async state so that EndSendTo can complete the
                    // send and identify which broadcaster it belongs to.
                    broadcaster.Socket.BeginSendTo(m_Request, 0, m_Request.Length, SocketFlags.None, ep, EndSendTo, broadcaster.Socket);
                }
                catch (ObjectDisposedException ex)
                {
                    if (m_Enabled)
                    {
                        s_Logger.Info($"BroadcastSender.SendBroadcastRequest: ObjectDisposedException {ex}");
                        // A disposed socket means this broadcaster can no longer be used, so it is
                        // dropped from the list and closed.
                        RemoveInterface(broadcaster);
                    }
                }
                catch (SocketException ex)
                {
                    if (m_Enabled)
                    {
                        s_Logger.Warn($"BroadcastSender.SendBroadcastRequest: {broadcaster.LocalEndPoint},{ex.ErrorCode},{ex.SocketErrorCode},{ex.Message}");
                        if (ex.InnerException != null)
                        {
                            s_Logger.Warn(" " + ex.InnerException.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (m_Enabled)
                    {
                        s_Logger.Error($"BroadcastSender.SendBroadcastRequest: Can't send on interface {broadcaster.LocalEndPoint}, {ex}");
                        if (ex.InnerException != null)
                        {
                            s_Logger.Error($"BroadcastSender.SendBroadcastRequest: {ex.InnerException}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When s is given, the response goes out only on that socket. When s is null, the same
        /// buffer is sent through every usable broadcaster. An exception thrown inside that loop
        /// ends it for the remaining broadcasters.
        /// </summary>
        public void SendUnicastResponse(string response, IPEndPoint ep, Socket s)
        {
            if (!m_Enabled)
            {
                return; // no active broadcasts
            }
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response), "response");
            }

            if (ep == null)
            {
                throw new ArgumentNullException(nameof(ep), "Endpoint ep");
            }

            // Encoding.ASCII replaces any non-ASCII character with '?'.
            byte[] buffer = Encoding.ASCII.GetBytes(response);
            try
            {
                if (s != null)
                {
                    s_Logger.Trace($"'{response}' to {ep} via {s.LocalEndPoint}");
                    s.BeginSendTo(buffer, 0, buffer.Length, SocketFlags.None, ep, EndSendTo, s);
                }
                else
                {
                    Broadcaster[] broadcasters;
                    lock (m_LockObject)
                        broadcasters = m_Broadcasters.ToArray();
                    foreach (Broadcaster broadcaster in broadcasters)
                    {
                        if (broadcaster.LocalEndPoint.Address.Equals(IPAddress.Any) || broadcaster.Socket == null)
                        {
                            s_Logger.Warn($"Broadcaster on {broadcaster.LocalEndPoint} has no socket or is Address.Any!");
                            continue;
                        }
                        s_Logger.Trace($"'{response}' to {ep} via {broadcaster.LocalEndPoint}");
                        broadcaster.Socket.BeginSendTo(buffer, 0, buffer.Length, SocketFlags.None, ep, EndSendTo, broadcaster.Socket);
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                if (m_Enabled)
                {
                    s_Logger.Info($"ObjectDisposedException {ex}");
                    // RemoveInterfaceWithSocket returns immediately for a null socket, so in the
                    // fan-out case nothing is removed here.
                    RemoveInterfaceWithSocket(s);
                }
            }
            catch (SocketException ex)
            {
                if (m_Enabled)
                {
                    if (s != null)
                    {
                        s_Logger.Warn($"{s.LocalEndPoint},{ex.ErrorCode},{ex.SocketErrorCode},{ex.Message}");
                    }
                    else
                    {
                        s_Logger.Warn($"{ex.SocketErrorCode},{ex.Message}");
                    }

                    if (ex.InnerException != null)
                    {
                        s_Logger.Warn(" " + ex.InnerException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_Enabled)
                {
                    s_Logger.Error($"Can't send to {ep}: {ex}");
                    if (ex.InnerException != null)
                    {
                        s_Logger.Error($"{ex.InnerException}");
                    }
                }
            }
        }

        /// <summary>
        /// Exceptions thrown by subscribers are logged and swallowed, so EndReceiveBroadcast still
        /// goes on to re-arm the receive.
        /// </summary>
        protected void OnBroadcastReceived(Socket s, ReceiveEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e), "BroadcastSender.OnBroadcastReceived: BroadcastResponseEventArgs e is null!");
            }

            try
            {
                DataReceived?.Invoke(s, e);
            }

            catch (Exception ex)
            {
                s_Logger.Error($"BroadcastSender.OnBroadcastReceived: {ex}");
            }
        }

        /// <summary>
        /// The Broadcaster constructor creates and binds the socket, and a bind failure arrives as
        /// the SocketException caught below. The broadcaster is added to the list only after its
        /// first receive has been armed.
        /// </summary>
        private void AddBroadcastInterface(IPEndPoint localInterface)
        {
            s_Logger.Info($"{localInterface}");
            try
            {
                var broadcaster = new Broadcaster(localInterface);
                if (StartReceiver(broadcaster))
                {
                    using (m_LockObject.EnterScope())
                        m_Broadcasters.Add(broadcaster);
                }
            }
            catch (SocketException ex)
            {
                s_Logger.Warn($"{localInterface},{ex.ErrorCode},{ex.SocketErrorCode},{ex.Message}");
            }
            catch (Exception ex)
            {
                s_Logger.Error($"{ex}");
                if (ex.InnerException != null)
                {
                    s_Logger.Error($"{ex.InnerException}");
                }
            }
        }

        /// <summary>
        /// Completion callback for a receive. It decodes the datagram, filters out this instance's
        /// own requests and raises DataReceived. It then re-arms unless the socket was disposed or
        /// an unexpected exception occurred. A SocketException leaves restart true, so receiving
        /// continues after socket-level errors.
        /// </summary>
        private void EndReceiveBroadcast(IAsyncResult result)
        {
            bool restart = true;
            // The async state is the Broadcaster passed in by StartReceiver. A null Socket means
            // the broadcaster was closed while the receive was pending.
            if (!(result.AsyncState is Broadcaster broadcaster) || broadcaster.Socket == null)
            {
                s_Logger.Warn("BroadcastSender.EndReceiveBroadcast: result.AsyncState is not a Broadcaster object or has no socket!");
                return;
            }

            // EndReceiveFrom overwrites this with the sender's address.
            EndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);

            try
            {
                // Cleared first so that the StartReceiver call at the end enters its loop and arms
                // a new receive.
                broadcaster.WaitingForReceive = false;
                int bytesRead = broadcaster.Socket.EndReceiveFrom(result, ref remoteEndpoint);
                // A zero-length datagram raises no event but still leads to re-arming.
                if (bytesRead > 0)
                {
                    // Only the first bytesRead bytes of the shared 1024-byte buffer belong to this
                    // datagram.
                    string response = Encoding.ASCII.GetString(broadcaster.Response, 0, bytesRead);
                    IPEndPoint ep = (IPEndPoint)remoteEndpoint;
                    s_Logger.Trace($"BroadcastSender.EndReceiveBroadcast: Received '{response}' from {ep} on {broadcaster.LocalEndPoint} {broadcaster.WaitingForReceive}");

                    // A substring match anywhere in the payload, so a reply that quotes this GUID
                    // is also dropped.
                    if (response.Contains(m_MyGuid))
                    {
                        s_Logger.Trace("BroadcastSender.EndReceiveBroadcast: Contains own Guid, ignored!");
                    }
                    else
                    {
                        OnBroadcastReceived(broadcaster.Socket, new ReceiveEventArgs(response, ep, broadcaster.LocalEndPoint));
                    }
                }
            }
            catch (ObjectDisposedException ex)
            {
                restart = false; // end receiving; no restart
                if (m_Enabled)
                {
                    s_Logger.Error($"BroadcastSender.EndReceiveBroadcast: ObjectDisposedException {ex}");
                    RemoveInterface(broadcaster);
                }
            }
            catch (SocketException ex)
            {
                if (m_Enabled)
                {
                    s_Logger.Debug($"BroadcastSender.Broadcaster.EndReceiveBroadcast: {broadcaster.Socket.LocalEndPoint},{ex.ErrorCode},{ex.SocketErrorCode},{ex.Message}");
                    if (ex.InnerException != null)
                    {
                        s_Logger.Debug(" " + ex.InnerException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                restart = false;
                if (m_Enabled)
                {
                    s_Logger.Error($"BroadcastSender.EndReceiveBroadcast: {ex}");
                    if (ex.InnerException != null)
                    {
                        s_Logger.Error($"  Inner exception {ex.InnerException}");
                    }
                }
            }

            // The non-short-circuit & evaluates both operands, which gives the same result as &&
            // here.
            if (m_Enabled & restart)
            {
                StartReceiver(broadcaster);
            }
            else
            {
                s_Logger.Warn($"BroadcastSender.EndReceiveBroadcast: Broadcast receiver stopped, Enabled={Enabled}, restart={restart}");
            }
        }

        /// <summary>
        /// Completion callback for every asynchronous send. A SocketException while enabled drops
        /// the broadcaster that owns the socket and rebuilds the list. If the address is still in
        /// LocalInterfaces, UpdateLists adds it back with a new socket.
        /// </summary>
        private void EndSendTo(IAsyncResult result)
        {
            EndPoint ep = null;
            Socket socket = null;
            try
            {
                socket = result.AsyncState as Socket;
                if (socket != null)
                {
                    _ = socket.EndSendTo(result);
                    ep = socket.LocalEndPoint;
                }
                else
                {
                    s_Logger.Warn("BroadcastSender.EndSendTo contains no Socket in result!!");
                }
            }
            catch (SocketException ex)
            {
                if (m_Enabled)
                {
                    s_Logger.Warn($"BroadcastSender.EndSendTo [enabled]: {(ep != null ? ep.ToString() : "")} {ex.ErrorCode},{ex.SocketErrorCode},{ex.Message}");
                    RemoveInterfaceWithSocket(socket);
                    // UpdateLists expects the caller to hold m_LockObject, as its other callers
                    // do.
                    lock (m_LockObject)
                        UpdateLists();
                }
                else // ignore Enabled state
                {
                    s_Logger.Info("BroadcastSender.EndSendTo [disabled]: " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        s_Logger.Info(" " + ex.InnerException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                s_Logger.Error($"BroadcastSender.EndSendTo [{(m_Enabled ? "enabled" : "disabled")}]: {ex}");
                if (ex.InnerException != null)
                {
                    s_Logger.Error($"BroadcastSender.EndSendTo: {ex.InnerException}");
                }
            }
        }

        /// <summary>
        /// The flag is read before the lock is taken. The finally block clears it even if
        /// UpdateLists throws, so later notifications are not blocked.
        /// </summary>
        private void NetworkAddressChanged(object sender, EventArgs e)
        {
            if (m_UpdateInProcess)
            {
                s_Logger.Info("BroadcastSender.NetworkAddressChanged already in process");
                return;
            }

            lock (m_LockObject)
                try
                {
                    m_UpdateInProcess = true;
                    s_Logger.Info("BroadcastSender.NetworkAddressChanged");
                    UpdateLists();
                }
                finally
                {
                    m_UpdateInProcess = false;
                }
        }

        /// <summary>
        /// Calling this twice is harmless: the second call only logs "already removed", and Close
        /// does nothing once Socket is null. Close runs outside the lock, and setting Socket to
        /// null lets pending callbacks detect the closed state.
        /// </summary>
        private void RemoveInterface(Broadcaster broadcaster)
        {
            EndPoint localEndPoint = null;
            try
            {
                localEndPoint = broadcaster.LocalEndPoint;

                lock (m_LockObject)
                {
                    if (m_Broadcasters.Remove(broadcaster))
                    {
                        s_Logger.Warn($"BroadcastSender.RemoveInterface: {localEndPoint}");
                    }
                    else
                    {
                        s_Logger.Warn($"BroadcastSender.RemoveInterface: Interface {localEndPoint} already removed");
                    }
                }

                broadcaster.Close();
            }
            catch (Exception iex)
            {
                s_Logger.Error($"BroadcastSender.RemoveInterface: Error during remove of {(localEndPoint == null ? "unknown" : localEndPoint.ToString())}: {iex}");
            }
        }

        private void RemoveInterfaceWithSocket(Socket sender)
        {
            if (sender == null)
            {
                return;
            }

            // Finds the broadcaster by socket reference within a snapshot of the list.
            var item = m_Broadcasters.ToArray().FirstOrDefault(b => b.Socket == sender);
            if (item != null)
            {
                RemoveInterface(item);
            }
        }

        /// <summary>
        /// After rebuilding the list, this arms every broadcaster that has no pending receive.
        /// Broadcasters just added by AddBroadcastInterface already have one and are skipped.
        /// </summary>
        private void RestartAllReceivers()
        {
            lock (m_LockObject)
                UpdateLists();

            Broadcaster[] broadcasters = m_Broadcasters.ToArray();
            if (broadcasters.Length == 0)
            {
                s_Logger.Warn("BroadcastSender.RestartAllReceivers: Broadcasters are empty!");
            }
            foreach (Broadcaster broadcaster in broadcasters)
            {
                if (!broadcaster.WaitingForReceive)
                {
                    s_Logger.Info($"BroadcastSender.RestartAllReceivers: {broadcaster.LocalEndPoint} WaitingForReceive={broadcaster.WaitingForReceive}");
                    _ = StartReceiver(broadcaster);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as BeginReceiveFrom accepts the request. Callers make sure
        /// WaitingForReceive is false; if it were already true, the loop would not run and the
        /// method would log an error and return false.
        /// </summary>
        private bool StartReceiver(Broadcaster b)
        {
            if (b.Socket == null)
            {
                return false;
            }

            // Only a placeholder for the ref parameter. The actual sender address is read in
            // EndReceiveBroadcast.
            EndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
            // retries
            while (!b.WaitingForReceive)
            {
                s_Logger.Trace($"BroadcastSender.StartReceiver: {b}");
                try
                {
                    b.WaitingForReceive = true; // set before because EndReceiveBroadcast can be called directly!
                    _ = b.Socket.BeginReceiveFrom(b.Response, 0, b.Response.Length, SocketFlags.None, ref remoteEndpoint, EndReceiveBroadcast, b);
                    return true;
                }
                catch (SocketException ex)
                {
                    if (m_Enabled)
                    {
                        b.WaitingForReceive = false;
                        s_Logger.Trace($"BroadcastSender.StartReceiver: {b.LocalEndPoint},{ex.ErrorCode},{ex.SocketErrorCode},{ex.Message}");
                        if (ex.InnerException != null)
                        {
                            s_Logger.Warn(" " + ex.InnerException.Message);
                        }
                    }
                    // ConnectionReset is retried on the same socket. While disabled,
                    // WaitingForReceive stays true, so the continue ends the loop instead of
                    // retrying.
                    if (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        continue;
                    }
                    else
                    {
                        // Any other socket error closes the broadcaster and drops it from the
                        // list.
                        RemoveInterface(b);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (m_Enabled)
                    {
                        b.WaitingForReceive = false;
                        s_Logger.Error($"BroadcastSender.StartReceiver: {ex}");
                        if (ex.InnerException != null)
                        {
                            s_Logger.Error($"BroadcastSender.StartReceiver: {ex.InnerException}");
                        }
                        RemoveInterface(b);
                    }
                    // Non-socket failures are never retried, and the broadcaster is removed only
                    // while enabled.
                    break;
                }
            }  // while

            s_Logger.Error($"BroadcastSender.StartReceiver: {b} failed, Enabled={Enabled}!");
            return false;
        }

        /// <summary>
        /// Matches broadcasters to interfaces by IPEndPoint equality, meaning address and port.
        /// Removal comes first, so an address that now appears with a different port is replaced by
        /// a new broadcaster.
        /// </summary>
        private void UpdateLists()
        {
            // If the current list has two addresses and the reported list has one of them plus a
            // new one, the missing address is closed and the new one is bound and armed.
            List<IPEndPoint> localInterfaces = m_NetworkInfo.LocalInterfaces;

            // remove not available broadcaster interfaces from the list
            foreach (Broadcaster broadcaster in m_Broadcasters.ToArray().Where(b => !localInterfaces.Contains(b.LocalEndPoint)).ToList())
            {
                RemoveInterface(broadcaster);
            }

            // add available LocalInterfaces to the Broadcaster list
            foreach (IPEndPoint localInterface in localInterfaces)
            {
                // A fresh snapshot is taken on each pass, because AddBroadcastInterface may have
                // grown the list.
                if (!m_Broadcasters.ToArray().Any(broadcaster => broadcaster.LocalEndPoint.Equals(localInterface)))
                {
                    AddBroadcastInterface(localInterface);
                }
            }

            Broadcaster[] broadcasters = m_Broadcasters.ToArray();
            if (broadcasters.Length == 0)
            {
                s_Logger.Warn("m_Broadcasters is empty!");
            }

            foreach (Broadcaster broadcaster in broadcasters)
            {
                s_Logger.Info($"Using broadcast interface {broadcaster.LocalEndPoint}");
            }
        }

        /// <summary>
        /// Advances the counter and returns the ASCII bytes of "AWN-REQUEST from Jalvorio.Net
        /// &lt;guid&gt; &lt;assembly version&gt; &gt;n&lt;".
        /// </summary>
        private byte[] UpdateRequest()
        {
            ++m_SendCount;

            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
            string req = $"from Jalvorio.Net {m_MyGuid} {assemblyName.Version} >{m_SendCount}<";

            return Encoding.ASCII.GetBytes("AWN-REQUEST " + req);
        }
    }
}
