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
        // listens on loopback only, bound before and after the sender's own 127.0.0.1:23232 socket: which of the sockets
        // sharing the port gets the unicast copy depends on the kernel (the first or the last bound)
        var sender = new BroadcastSender(new NetworkInfo.NetworkInfo());
        var (before, beforeReceive) = Listen();
        sender.Enabled = true;
        var (after, afterReceive) = Listen();
        try
        {
            sender.SendBroadcastRequest();

            // The 5 s delay ends the wait if no listener gets a copy, and the cast below is then
            // null and fails the test instead of hanging.
            var received = await Task.WhenAny(beforeReceive, afterReceive, Task.Delay(5000));
            Assert.NotNull(received as Task<string>);
            string request = await (Task<string>)received;
            Assert.Matches(@"^AWN-REQUEST from Jalvorio\.Net [0-9a-f-]{36} \d+\.\d+\.\d+\.\d+ >\d+<$", request);
        }
        finally
        {
            // The sender is disabled before the listeners are disposed.
            sender.Enabled = false;
            before.Dispose();
            after.Dispose();
        }
    }

    private static (Socket, Task<string>) Listen()
    {
        var listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 23232));
        var buffer = new byte[1024];
        return (listener, listener.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0))
            .ContinueWith(t => Encoding.ASCII.GetString(buffer, 0, t.Result.ReceivedBytes), TaskContinuationOptions.OnlyOnRanToCompletion));
    }
}
