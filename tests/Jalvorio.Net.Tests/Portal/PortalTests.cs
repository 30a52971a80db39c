using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Jalvorio.Net.DataHandler;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.DomainCollections;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.InputQueue;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Kernel;
using Jalvorio.Net.Logic;
using Jalvorio.Net.Platform;
using Jalvorio.Net.ProtocolEngine;
using Jalvorio.Net.SimpleConfig;
using Jalvorio.Net.TurboDBAdapter;
using Xunit;

namespace Jalvorio.Net.Tests.Portal;

/// <summary>
/// The TCP portal on port 23232 with the real logic worker, data engine and handlers on a copy of the empty
/// database, as Startup wires them (one input queue and one ready queue for portal and worker).
/// Unlicensed, the portal accepts this machine only: every client connects from 127.0.0.1.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    private readonly MilanixPortal.MilanixPortal m_Portal;
    private readonly MilanixLogic m_Logic;
    /// <summary>
    /// The temporary directory holds the database copy and the key files; Dispose deletes it.
    /// </summary>
    private readonly string m_Dir = Directory.CreateTempSubdirectory("jv-portal").FullName;

    public PortalFixture()
    {
        // Auto-property initializers run before the constructor body, so Settings and Contexts are
        // already set here.
        var platform = PlatformIn(m_Dir);
        var settings = Settings;
        AppDir = platform.AppDir;
        var domainFactory = new MilanixDomainFactory();
        var transferFactory = new TransferFactory();
        var adapter = new MilanixAdapter.MilanixAdapter(new Serializer.Serializer());
        var license = TestDouble.Of<ILicenseInformation>();
        Database = new TurboDBAdapter.TurboDBAdapter(transferFactory, platform);
        var infrastructure = TestDouble.Of<IInfrastructure>(("Platform", platform), ("Settings", settings),
            ("DomainFactory", domainFactory), ("TransferFactory", transferFactory), ("ContextCollection", Contexts),
            ("JalvorioInfo", TestDouble.Of<IJalvorioInfo>()), ("LicenseInformation", license));
        IdNumberCreator.ResetForTests();
        var engine = new DataEngine(infrastructure, adapter, Database, new RunTimeInfo());

        var input = new InputQueue<IMilanixBase>();
        var ready = new InputQueue<IMilanixBase>();
        // The logic and the portal share the same input and ready queues and the same context
        // collection.
        m_Logic = new MilanixLogic(TestDouble.Of<IBroadcastLogic>(), settings, input, ready, Contexts, Database, engine) { Enabled = true };
        m_Portal = new MilanixPortal.MilanixPortal(transferFactory, domainFactory, new ProtocolEngineFactory(), license,
            input, ready, adapter, Contexts, new NetworkInfo.NetworkInfo(), settings) { Enabled = true };
    }

    /// <summary>
    /// This single collection is what the portal changes and what the tests read.
    /// </summary>
    public ServiceContextCollection Contexts { get; } = new();

    public SimpleRuntimeSettings Settings { get; } = new();

    public string AppDir { get; }

    public IDatabaseAdapter Database { get; }

    /// <summary>PlatformLinux in user mode, its AppDir and DatabaseDir under dir/jalvorio (XDG_DATA_HOME for a moment).</summary>
    public static PlatformLinux PlatformIn(string dir)
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // PlatformLinux reads XDG_DATA_HOME while it is constructed; the old value is put back
        // afterwards, and a null value removes the variable again.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        var platform = new PlatformLinux(true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        return platform;
    }

    /// <summary>
    /// Connected and Waiting both count as logged in.
    /// </summary>
    public bool LoggedIn(Client client) =>
        Contexts.Contains(client.Key) && Contexts[client.Key].State is ServiceState.Connected or ServiceState.Waiting;

    /// <summary>Logged in, and the server has taken its ready.</summary>
    public bool IsReady(Client client) =>
        LoggedIn(client) && Contexts[client.Key] is { State: ServiceState.Waiting, CanReceive: true };

    /// <summary>The newest stored data record is this one.</summary>
    public bool Stored(string did, string text)
    {
        var data = Database.GetDatabaseAdapterFactory().GetDataAdapter();
        return data.Read(data.GetMaxId()) is { } dto && dto.DId == did && dto.Data == text;
    }

    public void Dispose()
    {
        m_Portal.Enabled = false;
        m_Logic.Enabled = false;
        Directory.Delete(m_Dir, true);
    }
}

/// <summary>Tests that talk to the portal share its one running instance (port 23232).</summary>
[CollectionDefinition(nameof(PortalFixture), DisableParallelization = true)] // it sets XDG_DATA_HOME for a moment
public class PortalCollection : ICollectionFixture<PortalFixture>;

[Collection(nameof(PortalFixture))]
public class PortalTests(PortalFixture portal)
{
    [Theory]
    [InlineData("LOGIN0TST1", true)]
    [InlineData("AWNTX00000", false)] // blocked as a whole DId
    [InlineData("TOYOT12345", false)] // blocked by its first five characters
    public void LoginIsTakenAndBlockedDIdIsRefused(string did, bool taken)
    {
        using var client = new Client(did, "SITE000001");
        client.Login();

        if (taken)
        {
            Until(() => portal.LoggedIn(client));
            Assert.Contains(portal.Database.GetDatabaseAdapterFactory().GetContextAdapter().ReadAll(),
                c => c.DId == did && c.Description == "test login");
        }
        else
        {
            // For a blocked DId the server closes the connection, which Receive reports as null.
            Assert.Null(client.Receive()); // the server closes the connection
            Assert.False(portal.Contexts.Contains(client.Key));
        }
    }

    [Fact]
    public void DataReachesTheReadyReceiverAndIsStored()
    {
        using var receiver = new Client("DATA0TEST1", "RECEIVER01");
        receiver.Login();
        receiver.Ready();
        Until(() => portal.IsReady(receiver));
        using var sender = new Client("DATA0TEST1", "SENDER0001");
        sender.Login(diQual: 0);
        Until(() => portal.LoggedIn(sender));

        sender.Data("M-AB 1234", "Hello world");

        var received = receiver.Receive();
        Assert.StartsWith("S", received);
        Assert.Contains("M-AB 1234", received);
        Assert.EndsWith("Hello world", received);
        Until(() => portal.Stored("DATA0TEST1", "Hello world"));
    }

    [Theory]
    [InlineData("SKIP0TEST1", 0)] // repeat 0 skips what was kept before the login, not what comes after it
    [InlineData("OUTS0TEST1", 1)]
    public void DataSentBeforeTheReceiversFirstReadyArrivesOnIt(string did, int repeat)
    {
        using var receiver = new Client(did, "RECEIVER01");
        receiver.Login(repeat: repeat);
        Until(() => portal.LoggedIn(receiver));
        using var sender = new Client(did, "SENDER0001");
        sender.Login(diQual: 0);
        sender.Data("F-IR 1", "before the first ready");
        Until(() => portal.Stored(did, "before the first ready"));

        receiver.Ready();

        Assert.EndsWith("before the first ready", receiver.Receive());
    }

    [Fact]
    public void DataForAnOfflineReceiverIsKeptUntilItLogsInAndIsReady()
    {
        // The first login registers the receiver; disposing it leaves the receiver known but
        // disconnected.
        using (var before = new Client("KEPT0TEST1", "RECEIVER01"))
        {
            before.Login();
            before.Ready();
            Until(() => portal.IsReady(before));
        }

        // The record must be sent only after the receiver counts as disconnected, or it could go
        // to the closing connection.
        Until(() => portal.Contexts[Client.KeyOf("KEPT0TEST1", "RECEIVER01")].State == ServiceState.Disconnected);
        using var sender = new Client("KEPT0TEST1", "SENDER0001");
        sender.Login(diQual: 0);
        Until(() => portal.LoggedIn(sender));
        sender.Data("K-EP 1", "kept for the receiver");
        Until(() => portal.Stored("KEPT0TEST1", "kept for the receiver"));

        using var receiver = new Client("KEPT0TEST1", "RECEIVER01");
        receiver.Login();
        receiver.Ready();

        Assert.EndsWith("kept for the receiver", receiver.Receive());
    }

    [Fact]
    public void NotificationServiceGetsLoginAndLogoutNotices()
    {
        using var notifier = new Client("TEST0_NTFY", "NOTIFIER01");
        var other = new Client("NTFY0TEST1", "SITE000001");
        // Notices about other keys are skipped; each one is acknowledged with a ready so that the
        // next one is sent.
        string NoticeAbout(Client client) // notices of clients that earlier tests closed may come in between
        {
            var notice = notifier.Receive()!;
            while (!notice.EndsWith(client.Key))
            {
                notifier.Ready();
                notice = notifier.Receive()!;
            }

            notifier.Ready();
            return notice;
        }

        notifier.Login();
        notifier.Ready();
        Assert.EndsWith("+" + notifier.Key, NoticeAbout(notifier)); // its own login

        other.Login();
        Assert.EndsWith("+" + other.Key, NoticeAbout(other));
        // Closing the connection is what triggers the logout notice.
        other.Dispose();

        Assert.EndsWith("-" + other.Key, NoticeAbout(other));
    }

    [Fact]
    public void QueuedNoticesCarryTheVersionOfTheirOwnService()
    {
        var contexts = new ServiceContextCollection();
        foreach (var (did, version) in new[] { ("TEST0_NTFY", "02.00"), ("TEST1_NTFY", "01.75"), ("LOGIN0TST1", "01.75") })
        {
            var context = new TransferFactory().GetServiceContextObject(ServiceType.CustomerService);
            (context.DId, context.DLoc, context.Version, context.State) = (did, "SITE000001", version, ServiceState.Waiting);
            // Since no context can receive, the notices stay in their send queues where the
            // asserts can read them.
            contexts.Update(context); // none can receive: the notices wait in their queues
        }

        var adapter = new MilanixAdapter.MilanixAdapter(new Serializer.Serializer());
        // Only the two notification services get a notice about the last context, and each notice
        // carries its own receiver's version; the asserts depend on the contexts keeping the order
        // in which they were added.
        Assert.Equal(2, ServiceNotification.SendNotification(adapter, contexts, contexts.Last(), true, new TransferFactory()));
        Assert.Equal("02.00", contexts.First().SendQueue.Single().Version);
        Assert.Equal("01.75", contexts.ElementAt(1).SendQueue.Single().Version);
    }

    [Fact]
    public void MessageTelegramIsStored()
    {
        using var client = new Client("MESG0TEST1", "SITE000001");
        client.Login();
        client.Message(1, "hello from the client");

        // The concrete adapter is used for Read; the fresh database holds this message as record
        // 1.
        var messages = (TurboDBMessageAdapter)portal.Database.GetDatabaseAdapterFactory().GetMessageAdapter();
        // The text is padded to 80 characters when sent, so it is trimmed before the compare.
        Until(() => messages.Read(1)?.Text.Trim() == "hello from the client");
        Assert.Equal("MESG0TEST1", messages.Read(1).DId);
    }

    [Theory]
    [InlineData("password", "ab", "abJnggxhB/yWI")]
    [InlineData("test", "xy", "xyVSuHLjceD92")]
    public void DesIsTheUnixCrypt(string text, string salt, string expected)
    {
        // The result starts with the two-character salt, as crypt output does.
        Assert.Equal(expected, new DES().Encrypt(text, salt));
        // A licence of 20 blanks does not pass the check.
        Assert.False(Validator.CheckLicense("ACME0TOOL1", new string(' ', 20)));
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds or the time runs out, then asserts once more so
    /// that a timeout fails the test.
    /// </summary>
    internal static void Until(Func<bool> condition, int seconds = 5)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(20);
        }

        Assert.True(condition());
    }
}

/// <summary>
/// A Milanix client on 127.0.0.1:23232, version 01.75, single byte; telegrams as domain-protocol.md §5.8 shows them.
/// </summary>
public sealed class Client(string did, string dloc) : IDisposable
{
    /// <summary>
    /// The connection is opened on construction; the 5 s receive timeout makes Read return null
    /// instead of hanging.
    /// </summary>
    private readonly TcpClient m_Tcp = new("127.0.0.1", 23232) { ReceiveTimeout = 5000 };

    public string Key => KeyOf(did, dloc);

    /// <summary>
    /// Pads each part to ten characters without cutting longer ones, then upper-cases: "ab" and "x"
    /// give "AB        /X         ".
    /// </summary>
    public static string KeyOf(string did, string dloc) => $"{did,-10}/{dloc,-10}".ToUpper();

    /// <summary>Bytes the server sent that were not read yet.</summary>
    public int Available => m_Tcp.Available;

    /// <summary>
    /// The body is 1+1+1+1+20+1+14+75+5 = 119 characters, the length Receive reads for L; prio,
    /// diQual and repeat must be single digits or every later field shifts.
    /// </summary>
    public void Login(int diQual = 1, int repeat = 1, int prio = 5, char action = 'C') =>
        Send('L', $"{action}{prio}1{diQual}{"",20}{repeat}{"",14}{"test login",-75}{"",5}");

    /// <summary>
    /// Fifteen characters, the length Receive reads for R.
    /// </summary>
    public void Ready() => Send('R', $"1{"",14}");

    /// <summary>A data record: operation and reference id, then the licence plate as reference, data type and data.</summary>
    public void Data(string licensePlate, string text, string operationReference = "I3", char type = 'D', string? time = null) =>
        Send('S', $"{operationReference}{"",20}{licensePlate,-15}{"",35}0000{"",80}{type}{text.Length:D4}{text}", time);

    /// <summary>
    /// A four-digit number, the severity M and 80 characters of text make the 85 characters Receive
    /// reads for E.
    /// </summary>
    public void Message(int number, string text) => Send('E', $"{number:D4}M{text,-80}");

    /// <summary>The next telegram from the server; null once the server closed the connection.</summary>
    public string? Receive()
    {
        var header = Read(40);
        // The body length depends on the telegram letter; an unknown letter returns just the
        // header.
        var body = header?[0] switch { 'S' => Read(161), 'E' => Read(85), 'R' => Read(15), 'L' => Read(119), 'B' => Read(5), _ => "" };
        return header == null ? null : header[0] switch
        {
            'S' => header + body + Read(int.Parse(body![157..161])),
            'B' => header + body + Read(int.Parse(body![1..5])),
            _ => header + body
        };
    }

    public void Dispose() => m_Tcp.Dispose();

    /// <summary>A telegram with this client's header; time: the header's time stamp (default now).</summary>
    public void Send(char id, string body, string? time = null) =>
        m_Tcp.GetStream().Write(Encoding.Latin1.GetBytes($"{id}01.75{did,-10}{dloc,-10}{time ?? $"{DateTime.Now:yyyyMMddHHmmss}"}{body}"));

    private string? Read(int count)
    {
        var buffer = new byte[count];
        try
        {
            // With throwOnEndOfStream false, a connection closed early returns fewer bytes, and
            // Read reports that as null; a timeout ends up in the catch below.
            return m_Tcp.GetStream().ReadAtLeast(buffer, count, false) == count ? Encoding.Latin1.GetString(buffer) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}

/// <summary>
/// A stand-in for an interface whose class is not built here (the service's infrastructure, info and licence, the broadcast
/// logic): properties return what was set, everything else does nothing.
/// </summary>
public class TestDouble : DispatchProxy
{
    private readonly Dictionary<string, object?> m_Values = [];

    /// <summary>
    /// Each name is a property name; its value is what the getter returns.
    /// </summary>
    public static T Of<T>(params (string Name, object? Value)[] values) where T : class
    {
        var proxy = Create<T, TestDouble>();
        foreach (var (name, value) in values)
        {
            ((TestDouble)(object)proxy).m_Values[name] = value;
        }

        return proxy;
    }

    /// <summary>
    /// Setters store their value and getters return the stored one; anything else returns the
    /// default of its value type, or null for reference types and void.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        if (name.StartsWith("set_"))
        {
            m_Values[name[4..]] = args![0];
        }

        return name.StartsWith("get_") && m_Values.TryGetValue(name[4..], out var value) ? value
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
