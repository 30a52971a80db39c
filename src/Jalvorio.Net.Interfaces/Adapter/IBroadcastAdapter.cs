using System.Net;
using System.Net.Sockets;
using Jalvorio.Net.Interfaces.Eventhandler;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Sends a broadcast request and answers a sender with a unicast response on the given socket.
/// </summary>
public interface IBroadcastAdapter
{
    event EventHandler<ReceiveEventArgs> DataReceived;

    bool Enabled { get; set; }

    void SendBroadcastRequest();

    void SendUnicastResponse(string response, IPEndPoint ep, Socket s);
}
