namespace Jalvorio.Net.Tests.Broadcast;

using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalvorio.Net.Broadcast;
using Xunit;

public class BroadcastSenderTests
{
    [Fact]
    public async Task EnabledSenderPutsARequestOnTheWireThatALoopbackSocketReceives()
    {
        // listens on loopback only, bound before the sender's own 127.0.0.1:23232 socket so that it gets the unicast copy
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 23232));
        var buffer = new byte[1024];
        Task<SocketReceiveFromResult> receive = listener.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));

        var sender = new BroadcastSender(new NetworkInfo.NetworkInfo());
        sender.Enabled = true;
        try
        {
            sender.SendBroadcastRequest();

            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
            string request = Encoding.ASCII.GetString(buffer, 0, (await receive).ReceivedBytes);
            Assert.Matches(@"^AWN-REQUEST from Jalvorio\.Net [0-9a-f-]{36} \d+\.\d+\.\d+\.\d+ >\d+<$", request);
        }
        finally
        {
            sender.Enabled = false;
        }
    }
}
