using System.Security.Cryptography;
using System.Text;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.Interfaces.Enums;
using Xunit;
using static Jalvorio.Net.Tests.Portal.PortalTests;

namespace Jalvorio.Net.Tests.Portal;

/// <summary>
/// The client jobs beside login, data and ready (PLAN.md jobs 5, 6, 8-11), over TCP from 127.0.0.1 against the
/// portal fixture. A received data record is "S" + header; [40] is its operation, [196] its data type.
/// </summary>
[Collection(nameof(PortalFixture))]
public class ClientJobTests(PortalFixture portal)
{
    /// <summary>
    /// Fourteen blanks fill the header's time stamp, which is 14 characters wide (yyyyMMddHHmmss).
    /// </summary>
    private const string NoTime = "              ";

    [Theory]
    [InlineData("Q-RY*", 'E', "stored for the query")] // the latest match
    [InlineData("NO-MATCH", 'D', "")] // "no result": the query comes back as a delete
    public void QueryToTheDataStorageIsAnsweredWithTheStoredRecordOrNoResult(string plate, char operation, string text)
    {
        // the internal data storage service, always ready (as the kernel keeps it)
        var storage = new TransferFactory().GetServiceContextObject(ServiceType.Internal);
        (storage.DId, storage.DLoc, storage.State, storage.InputQuality, storage.DPrio) = ("NETMN*****", "JALVORIO", ServiceState.LoggedIn, 2, 9);
        // Update adds the storage context or replaces one left by an earlier test in the shared
        // collection.
        portal.Contexts.Update(storage);
        using (var sender = new Client("QURY0TEST1", "SENDER0001"))
        {
            sender.Login(diQual: 0);
            sender.Data($"Q-RY {operation}", "stored for the query"); // a plate per case: a record with the same reference replaces the stored one
            Until(() => portal.Stored("QURY0TEST1", "stored for the query"));
        }

        // With repeat 0, records kept before this login are not delivered, so the first telegram
        // received is the answer.
        using var client = ReadyClient("QURY0TEST1", "CLIENT0001", repeat: 0);
        // Operation Q with reference id 3, the licence plate.
        client.Data(plate, "", "Q3", time: NoTime);

        var answer = client.Receive()!;
        Assert.Equal(operation, answer[40]);
        // The star is trimmed before the check, so only the fixed part of the plate has to appear
        // in the answer.
        Assert.Contains(plate.TrimEnd('*'), answer);
        Assert.EndsWith(text, answer);
    }

    [Theory]
    [InlineData("L", 'Q', true)] // login action Q: all known services
    [InlineData("L", 'V', false)] // login action V: the active ones
    [InlineData("S", 'C', true)] // data record with the config query reference
    [InlineData("S", 'V', false)]
    public void ConfigurationQueryIsAnsweredWithTheServiceListInBlobParts(string telegram, char query, bool all)
    {
        // The first client logs in and leaves, so the portal knows it as a service that is not
        // active.
        var offline = ReadyClient("CONF0TEST1", "OFFLINE001");
        offline.Dispose();
        Until(() => portal.Contexts[offline.Key].State == ServiceState.Disconnected);
        using var online = ReadyClient("CONF0TEST1", "ONLINE0001");

        using var client = new Client("CONF0TEST1", "ASKING0001");
        if (telegram == "L")
        {
            client.Login(action: query);
            client.Ready();
        }
        else
        {
            client.Login(diQual: 0);
            client.Ready();
            Until(() => portal.IsReady(client));
            client.Data("", "", "Q" + query);
        }

        // The list arrives as a blob: a data record, then parts.
        var list = Blob(client);
        Assert.Contains("CONF0TEST1;ONLINE0001;", list);
        Assert.Equal(all, list.Contains("CONF0TEST1;OFFLINE001;"));
    }

    [Fact]
    public void EchoIsAnswered()
    {
        using var client = ReadyClient("ECHO0TEST1", "SITE000001");

        client.Data("", "are you there", "I9");

        var echo = client.Receive()!;
        Assert.Equal('D', echo[40]);
        Assert.EndsWith("are you there", echo);
    }

    [Fact]
    public void PrivateKeySeedIsStoredFromPriority9OnlyWhileNoneExists()
    {
        var file = Path.Combine(portal.AppDir, "jalvorio.private.pem");
        File.Delete(file);
        using var keys = ReadyClient("NETMNPRKEY", "PRIVATE001", prio: 9);

        // The second seed from priority 9 is ignored because a key already exists; the file still
        // holds the first seed.
        keys.Data("", "the first seed", "IX");
        Assert.Equal('E', Answer(keys, "QX")[40]); // the key exists now
        keys.Data("", "a second seed", "IX");
        Assert.Equal('E', Answer(keys, "QX")[40]);

        Assert.Equal("the first seed", File.ReadAllText(file));
    }

    [Fact]
    public void PublicKeyFromPriority0IsStoredAndGivenBack()
    {
        EnsurePrivateKey();
        // The public key file is deleted so that the answer can come only from the key sent below.
        File.Delete(Path.Combine(portal.AppDir, "m2m.public.pem"));
        using var keys = ReadyClient("NETMNKTM2M", "PUBLIC0001", prio: 0);
        var pem = ECDsa.Create().ExportSubjectPublicKeyInfoPem();

        keys.Data("", pem, "IX");

        var answer = Answer(keys, "QX");
        Assert.Equal('E', answer[40]);
        Assert.EndsWith(pem, answer);
    }

    [Theory]
    [InlineData("NETMNPRKEY", 5)] // a private key seed only from priority 9
    [InlineData("NETMNKTM2M", 5)] // a public key only from priority 0
    public void KeyFromASenderWithTheWrongPriorityIsRefused(string did, int prio)
    {
        File.Delete(Path.Combine(portal.AppDir, "jalvorio.private.pem"));
        File.Delete(Path.Combine(portal.AppDir, "m2m.public.pem"));
        if (did == "NETMNKTM2M")
        {
            // The private key is made first, so the refusal below depends on the priority alone.
            EnsurePrivateKey();
        }

        using var keys = ReadyClient(did, "WRONGPRIO1", prio: prio);
        keys.Data("", ECDsa.Create().ExportSubjectPublicKeyInfoPem(), "IX");

        Assert.Equal('D', Answer(keys, "QX")[40]); // no key
        Assert.Equal(did == "NETMNKTM2M", File.Exists(Path.Combine(portal.AppDir, "jalvorio.private.pem")));
        Assert.False(File.Exists(Path.Combine(portal.AppDir, "m2m.public.pem")));
    }

    [Fact]
    public void LocationTriggerQueryIsAnsweredWithTheSettings()
    {
        // The settings object is shared by the whole fixture, so this value remains for later
        // tests.
        portal.Settings.LocationTrigger = "48.137;11.575;250";
        using var trigger = ReadyClient("NETMNLOCTR", "M2M0CLIENT");

        var answer = Answer(trigger, "QX");

        Assert.Equal('E', answer[40]);
        Assert.EndsWith("48.137;11.575;250", answer);
    }

    [Theory]
    [InlineData("RELAY0SVC1", true)]
    [InlineData("RELAY0SVC", false)] // not 10 characters: handled as ordinary data
    public void LicenceRelayRegistersTheRelayedService(string service, bool relayed)
    {
        using var ngi = ReadyClient("NETMNEQLIC", "NGIE___EQU");

        ngi.Data("", service, "UX");

        // The relayed service is registered under the relay's own DLoc.
        var key = Client.KeyOf(service, "NGIE___EQU");
        if (relayed)
        {
            // The relay must show up both in the live contexts and in the stored contexts.
            Until(() => portal.Contexts.Contains(key) && portal.Contexts[key] is { Description: "Relay", DPrio: 9 });
            Until(() => portal.Database.GetDatabaseAdapterFactory().GetContextAdapter().ReadAll()
                .Any(c => c.DId == service && c.DLoc == "NGIE___EQU" && c.Description == "Relay"));
        }
        else
        {
            Until(() => portal.Stored("NETMNEQLIC", service));
            Assert.False(portal.Contexts.Contains(key));
        }
    }

    [Fact]
    public void BlobSentInPartsIsAssembledStoredAndSentToTheReceiverInParts()
    {
        // 7 and 256 have no common factor, so the first 256 characters use every code from 0 to
        // 255; Latin1 maps each one to the byte of the same value.
        var blob = new string(Enumerable.Range(0, 2500).Select(i => (char)(i * 7 % 256)).ToArray());
        using var receiver = ReadyClient("BLOB0TEST1", "RECEIVER01");
        using var sender = new Client("BLOB0TEST1", "SENDER0001");
        sender.Login(diQual: 0);

        // Type F announces a blob; each part is a sequence letter (M for more, L for last) and a
        // four-digit length, and 1000 + 1000 + 500 gives 2500.
        sender.Data("B-LB 1", "", type: 'F');
        sender.Send('B', $"M1000{blob[..1000]}");
        sender.Send('B', $"M1000{blob[1000..2000]}");
        sender.Send('B', $"L0500{blob[2000..]}");

        // The portal sends it on in parts of 979 characters: 979 + 979 + 542 = 2500.
        Assert.Equal(blob, Blob(receiver, [979, 979, 542]));
        var data = portal.Database.GetDatabaseAdapterFactory().GetDataAdapter();
        Until(() => data.Read(data.GetMaxId()) is { DId: "BLOB0TEST1", BlobData: { } stored } && stored.SequenceEqual(Encoding.Latin1.GetBytes(blob)));
    }

    /// <summary>A logged in client whose ready the server has taken.</summary>
    private Client ReadyClient(string did, string dloc, int prio = 5, int repeat = 1)
    {
        // The default repeat of 1 delivers records kept before the login as well.
        var client = new Client(did, dloc);
        client.Login(repeat: repeat, prio: prio);
        client.Ready();
        Until(() => portal.IsReady(client));
        return client;
    }

    /// <summary>The answer to a query of a special service (no reference value), after the client's ready.</summary>
    private static string Answer(Client client, string query)
    {
        client.Data("", "", query);
        var answer = client.Receive()!;
        // Ready lets the server send this client its next telegram.
        client.Ready();
        return answer;
    }

    /// <summary>A blob record: its data record, then a part after each ready; the parts have the given sizes.</summary>
    private static string Blob(Client client, int[]? sizes = null)
    {
        // A part is a 40-character header plus 5 (sequence letter and length), so its payload
        // starts at 45 and its sequence letter is at 40; the loop stops at L.
        var record = client.Receive()!;
        Assert.Equal('F', record[196]);
        var blob = new StringBuilder();
        string part;
        do
        {
            Thread.Sleep(50);
            Assert.Equal(0, client.Available); // the next part waits for the ready
            client.Ready();
            part = client.Receive()!;
            Assert.StartsWith("B01.75", part);
            // Every full part holds 979 characters, so the characters received so far divided by
            // 979 is the index of the current part.
            Assert.True(sizes == null || sizes[blob.Length / 979] == part.Length - 45);
            blob.Append(part[45..]);
        } while (part[40] == 'M');

        return blob.ToString();
    }

    private void EnsurePrivateKey()
    {
        var file = Path.Combine(portal.AppDir, "jalvorio.private.pem");
        // Seeds are stored only while no key exists, so a seed is sent only when the file is
        // missing.
        if (!File.Exists(file))
        {
            using var seed = ReadyClient("NETMNPRKEY", "SEED000001", prio: 9);
            seed.Data("", "a seed", "IX");
            Until(() => File.Exists(file));
        }
    }
}
