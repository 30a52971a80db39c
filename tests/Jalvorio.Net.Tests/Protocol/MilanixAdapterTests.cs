namespace Jalvorio.Net.Tests.Protocol;

using System.Net;
using System.Net.Sockets;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;
using Xunit;
using static ProtocolEngineTests;
using static SerializerTests;

// The adapter sends over a connected socket pair on 127.0.0.1; the peer reads with its own engine.
public sealed class MilanixAdapterTests : IDisposable
{
    /// <summary>
    /// The 5000 ms timeout makes a telegram that never arrives fail the test instead of blocking
    /// it.
    /// </summary>
    private readonly Socket m_Peer = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000, ReceiveBufferSize = 4096 }; // small: a few telegrams fill it
    private readonly Socket m_Server;
    private readonly MilanixAdapter.MilanixAdapter m_Adapter = new(new Serializer.Serializer());
    private readonly IProtocolEngine m_PeerEngine = Engine();

    public MilanixAdapterTests()
    {
        // Port 0 takes any free port; the listener is only needed for this one accept and is
        // stopped right after.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        m_Peer.Connect((IPEndPoint)listener.LocalEndpoint);
        m_Server = listener.AcceptSocket();
        listener.Stop();
    }

    public void Dispose()
    {
        m_Peer.Dispose();
        m_Server.Dispose();
    }

    /// <summary>
    /// The adapter writes on the server end; the test reads on m_Peer.
    /// </summary>
    private IServiceContext Connected(int codePage)
    {
        var context = Context(codePage);
        context.Socket = m_Server;
        context.CanReceive = true; // the peer is ready
        return context;
    }

    private static IMilanixMessage Message()
    {
        var message = new MilanixDomainFactory().GetMessage(7, MessageSeverity.EndOfMessage);
        (message.Header.DId, message.Header.DLoc) = ("ACME0TOOL1", "WORKSHOP01");
        return message;
    }

    /// <summary>The next telegram at the peer; with a context, once the adapter has also finished sending it.</summary>
    private IMilanixBase? Receive(IServiceContext? context)
    {
        // 4096 is the largest frame the serializer sends.
        var buffer = new byte[4096];
        // Each telegram is decoded from a fresh engine state.
        m_PeerEngine.Reset();
        var decoded = Read(m_PeerEngine, buffer, (offset, count) =>
        {
            // Receive may return fewer bytes than asked, so it loops; 0 means the peer closed, and
            // throwing stops an endless loop.
            for (var got = 0; got < count;)
                got += m_Peer.Receive(buffer, offset + got, count - got, SocketFlags.None) is > 0 and var n ? n : throw new IOException("closed");
        });
        Assert.True(context == null || SpinWait.SpinUntil(() => context.SendBuffer == null, 5000)); // EndSend has run
        return decoded;
    }

    /// <summary>
    /// 300_000 µs is 0.3 s; true if nothing became readable in that time.
    /// </summary>
    private bool PeerGetsNothing() => !m_Peer.Poll(300_000, SelectMode.SelectRead);

    [Theory, InlineData(1252), InlineData(1200)]
    public void AfterADataTelegramTheNextIsHeldUntilThePeerIsReady(int codePage)
    {
        var context = Connected(codePage);
        context.SendQueue.Enqueue(Dto("first"));
        context.SendQueue.Enqueue(Dto("second"));

        m_Adapter.Send(context);
        Assert.Equal("first", (Receive(context) as IMilanixData)?.Data);
        // After a data telegram the adapter waits for the peer's Ready.
        Assert.False(context.CanReceive);

        m_Adapter.Send(context);
        // The second telegram stays in SendBuffer and nothing reaches the peer.
        Assert.True(PeerGetsNothing());
        Assert.NotNull(context.SendBuffer);

        context.CanReceive = true; // as ReadyLogic does on the peer's Ready
        m_Adapter.Send(context);
        Assert.Equal("second", (Receive(context) as IMilanixData)?.Data);
        Assert.Empty(context.SendQueue);
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void AfterAMessageTheNextTelegramGoesOutWithoutReady(int codePage)
    {
        var context = Connected(codePage);
        var message = Message();

        m_Adapter.Send(context, message);
        Assert.Equal(7, (Receive(context) as IMilanixMessage)?.Number);
        // A message does not wait for Ready, so CanReceive stays set.
        Assert.True(context.CanReceive);

        context.SendQueue.Enqueue(Dto("after the message"));
        m_Adapter.Send(context);
        Assert.Equal("after the message", (Receive(context) as IMilanixData)?.Data);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ASendWhileATelegramIsStillGoingOutNeitherRepeatsItNorLosesATransferObject(bool transferObject)
    {
        var context = Connected(1252);
        var message = Message();
        var sent = 0;
        do // messages until the peer, which reads nothing yet, holds so many that the last one is still going out
        {
            m_Adapter.Send(context, message);
            sent++;
        } while (SpinWait.SpinUntil(() => context.SendBuffer == null, 200));

        // Either a transfer object is handed in while busy, or a message is sent and the object is
        // queued for later.
        if (transferObject)
        {
            m_Adapter.Send(context, Dto("second"));
        }
        else
        {
            m_Adapter.Send(context, message);
            context.SendQueue.Enqueue(Dto("second"));
        }

        // Every message counted above arrives exactly once, including the one still going out.
        for (var i = 0; i < sent; i++)
        {
            Assert.Equal(7, (Receive(null) as IMilanixMessage)?.Number);
        }

        // Once the backlog is out, the next Send takes "second", which was neither sent nor lost
        // meanwhile.
        Assert.True(SpinWait.SpinUntil(() => context.SendBuffer == null, 5000));
        m_Adapter.Send(context);
        Assert.Equal("second", (Receive(context) as IMilanixData)?.Data);
    }

    [Fact]
    public void SocketIsClosedWhenThePeerHasClosedFirst()
    {
        var context = Connected(1252);
        m_Peer.Close();
        var message = Message();

        // the first sends still go out; one fails once the peer has answered with a reset, and the adapter disconnects
        Assert.True(SpinWait.SpinUntil(() => { if (context.Socket != null) m_Adapter.Send(context, message); return context.Socket == null; }, 5000));
        // The adapter closes the socket as well as clearing it from the context.
        Assert.True(m_Server.SafeHandle.IsClosed);
    }
}
