namespace Jalvorio.Net.Tests.Broadcast;

using System.Net;
using System.Net.Sockets;
using Jalvorio.Net.Broadcast.Logic;
using Jalvorio.Net.DomainCollections;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.SimpleConfig;
using Jalvorio.Net.Tests.Portal;
using static Jalvorio.Net.Tests.Portal.PortalTests;
using Xunit;

// BroadcastLogic with the real domain factory, instance list, settings and network info, unlicensed as the program runs.
// The other host is a documentation address (TEST-NET-3) that is never contacted: the adapter below only records answers.
public class BroadcastLogicTests
{
    /// <summary>
    /// Internal so that the timer and timeout tests send from the same other host.
    /// </summary>
    internal const string OtherHost = "203.0.113.9";

    /// <summary>
    /// The word after '+' in an answer maps to a Role, and these two cases pin that mapping.
    /// </summary>
    [Theory]
    [InlineData("+Stationary", Role.NotAssigned)]
    [InlineData("+Mobile_Passive", Role.Mobile_Off)]
    public void AnswerFromAnotherHostListsThatInstanceWithRoleAndVersion(string role, Role expected)
    {
        var setup = new LogicSetup();

        // An answer has the form "AWN-JALVORIO V <version> +<role>", and this one comes from a
        // host that is not ours.
        setup.Receive($"AWN-JALVORIO V 3.1.4.1 {role}", OtherHost);

        IJalvorioInternalData other = Assert.Single(setup.Others);
        // One tuple assert shows all four values when any of them differs.
        Assert.Equal((OtherHost, expected, "3.1.4.1", true), (other.IPAddresses, other.Role, other.Version, other.IsActive));
    }

    [Fact]
    public void UnlicensedActiveInstanceAnswersOnlyItsOwnHostAndTurnsPassiveBesideAnActiveOne()
    {
        var setup = new LogicSetup();
        Until(() => !setup.Logic.BePassive, 30); // alone it turns active after two request cycles

        // This is a request from another Jalvorio.Net instance on another host. While unlicensed
        // it gets no answer, and it lists that instance as inactive without making this one
        // passive.
        setup.Receive("AWN-REQUEST from Jalvorio.Net 5a0c7f3e-8d1b-4c2a-9e6f-1b2c3d4e5f60 3.1.4.1 >1<", OtherHost);
        Assert.Empty(setup.Adapter.Answers);
        Assert.False(Assert.Single(setup.Others).IsActive);
        Assert.False(setup.Logic.BePassive);

        // A request from our own host is answered even when unlicensed. The answer goes back to
        // the address it came from.
        setup.Receive("AWN-REQUEST from BroadcastClient", "127.0.0.1");
        (string response, IPEndPoint to) = Assert.Single(setup.Adapter.Answers);
        Assert.Matches(@"^AWN-JALVORIO V \S+ \+Stationary$", response);
        Assert.Equal(IPAddress.Loopback, to.Address);

        // An answer from an active instance elsewhere, not a request, is what turns this one
        // passive.
        setup.Receive("AWN-JALVORIO V 3.1.4.1 +Mobile_Passive", OtherHost);
        Assert.True(setup.Logic.BePassive);
    }
}

/// <summary>
/// The resolving callback blocks inside datagram handling for up to 6.5 s. During that time it
/// counts the requests sent and notes whether StateChanged fired. Any (n, true) or n &gt; 0 in seen
/// means a timer ran beside the handler.
/// </summary>
public class BroadcastLogicTimerTests
{
    [Fact]
    public void TimersWaitWhileADatagramIsHandled()
    {
        var stateChanged = new ManualResetEventSlim();
        var seen = new List<(int Requests, bool StateChanged)>();
        LogicSetup? setup = null;
        setup = new LogicSetup(() => // the host name of a new instance is looked up while its datagram is handled
        {
            // The lambda captures the variable, and no datagram arrives before the constructor has
            // returned and setup is assigned.
            int requests = setup!.Adapter.Requests;
            stateChanged.Wait(6500);
            seen.Add((setup.Adapter.Requests - requests, stateChanged.IsSet));
        });
        setup.Logic.StateChanged += (_, _) => stateChanged.Set();

        // Starting right after a request makes the next one fall due while the first datagram is
        // handled.
        Until(() => setup.Adapter.Requests == 1, 10);
        setup.Receive("AWN-REQUEST from Jalvorio.Net 5a0c7f3e-8d1b-4c2a-9e6f-1b2c3d4e5f60 3.1.4.1 >1<", BroadcastLogicTests.OtherHost); // the next request falls in here
        Until(() => setup.Adapter.Requests == 2, 10);
        setup.Receive("AWN-REQUEST from Jalvorio.Net 6b1d8a4f-9e2c-4d3b-8f7a-2c3d4e5f6a71 3.1.4.1 >1<", "203.0.113.10"); // the end of the second wait falls in here: alone it turns active
        // Each datagram names a new instance, so each one goes through the host name lookup once.
        Assert.Equal([(0, false), (0, false)], seen);
    }
}

public class BroadcastLogicTimeoutTests
{
    [Fact]
    public async Task OtherInstanceIsDroppedAfterTheTimeout()
    {
        var setup = new LogicSetup();
        setup.Receive("AWN-JALVORIO V 3.1.4.1 +Mobile_Passive", BroadcastLogicTests.OtherHost);

        await Task.Delay(16000); // three clean-ups have run
        Assert.Single(setup.Others);
        // The entry must go away within the longer wait, after outliving the first three
        // clean-ups.
        Until(() => !setup.Others.Any(), 40);
    }
}

internal sealed class LogicSetup
{
    private readonly JalvorioDataCollection m_Collection = new();
    /// <summary>
    /// This socket is never bound: it is only passed along as the socket to answer through, and
    /// RecordingAdapter ignores it.
    /// </summary>
    private readonly Socket m_Receiver = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    internal LogicSetup(Action? resolving = null)
    {
        var factory = new MilanixDomainFactory();
        // The own entry must be present like in the running program, and Others filters out
        // entries marked OurInstance.
        m_Collection.Add(factory.GetJalvorioInternalData(string.Empty, null, "this host", true));
        Logic = new BroadcastLogic(factory, Adapter, new NoPlatform(resolving), TestDouble.Of<ILicenseInformation>() /* unlicensed */, new NetworkInfo.NetworkInfo(),
                                   m_Collection, new SimpleRuntimeSettings()) { Enabled = true };
    }

    internal RecordingAdapter Adapter { get; } = new();
    internal BroadcastLogic Logic { get; }
    internal IEnumerable<IJalvorioInternalData> Others => m_Collection.Collection.Where(n => !n.OurInstance);

    internal void Receive(string text, string from) =>
        Logic.DataReceived(m_Receiver, new ReceiveEventArgs(text, new IPEndPoint(IPAddress.Parse(from), 23232), new IPEndPoint(IPAddress.Any, 23232)));

    internal sealed class RecordingAdapter : IBroadcastAdapter
    {
        internal List<(string Response, IPEndPoint To)> Answers { get; } = [];
        /// <summary>
        /// The tests call Logic.DataReceived directly, so the adapter never raises this event.
        /// </summary>
        public event EventHandler<ReceiveEventArgs> DataReceived { add { } remove { } }
        public bool Enabled { get; set; }
        internal int Requests;
        /// <summary>
        /// The logic's timers increment this from their threads while the test thread reads it.
        /// </summary>
        public void SendBroadcastRequest() => Interlocked.Increment(ref Requests);
        public void SendUnicastResponse(string response, IPEndPoint ep, Socket s) => Answers.Add((response, ep));
    }

    // BroadcastLogic asks the platform only for host names (GetNameFromIp) and falls back to the address when it throws
    private sealed class NoPlatform(Action? resolving) : ISystemPlatform
    {
        public string AppDir => throw new NotSupportedException();
        public string DatabaseDir => throw new NotSupportedException();
        public string EmptyDataBasePath => throw new NotSupportedException();
        public string LogDir => throw new NotSupportedException();
        public int MajorVersion => throw new NotSupportedException();
        public PlatformType Platform => throw new NotSupportedException();
        public bool UserMode => throw new NotSupportedException();
        public Task<LoginResult> AuthenticateUserAsync(string user, string password, string oneTimeCode, out nint token) => throw new NotSupportedException();
        public void FreeUserToken(nint token) => throw new NotSupportedException();
        public string GetFriendlyOsName() => throw new NotSupportedException();
        public string GetNameFromIp(string ip)
        {
            // The callback runs before the throw, so a test can block while the logic waits for a
            // host name.
            resolving?.Invoke();
            throw new NotSupportedException();
        }
        public string GetRunTimeInfo() => throw new NotSupportedException();
        public bool IsAdminUser(string user, nint token) => throw new NotSupportedException();
        public bool SetDate(DateTime date) => throw new NotSupportedException();
    }
}
