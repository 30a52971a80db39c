using System.Net;

namespace Jalvorio.Net.Interfaces.Eventhandler;

/// <summary>
/// A UDP datagram received by the broadcast adapter.
/// </summary>
public class ReceiveEventArgs(string receive, IPEndPoint senderEndPoint, IPEndPoint receiverEndPoint) : EventArgs
{
    /// <summary>
    /// The datagram arrives here as text only; the raw bytes are not kept.
    /// </summary>
    public string Receive { get; } = receive;

    public IPEndPoint ReceiverEndPoint { get; } = receiverEndPoint;

    public IPEndPoint SenderEndPoint { get; } = senderEndPoint;
}
