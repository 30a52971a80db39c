namespace Jalvorio.Net.Tests.Database;

using Dataweb.TurboDBManaged;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Constants;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Platform;
using Jalvorio.Net.SimpleConfig;
using Jalvorio.Net.TurboDBAdapter;
using Xunit;
using DbAdapter = Jalvorio.Net.TurboDBAdapter.TurboDBAdapter;

// Each test works on a copy of the shipped empty database (db/ beside the program) in a temporary folder.
public sealed class TurboDBAdapterTests : IDisposable
{
    /// <summary>
    /// The milliseconds check that the time stamp survives a round trip exactly.
    /// </summary>
    private static readonly DateTime s_T0 = new(2024, 5, 6, 7, 8, 9, 123);
    private readonly string m_Dir = Directory.CreateTempSubdirectory("jvdb").FullName;
    private readonly DbAdapter m_Db;
    private readonly IDatabaseAdapterFactory m_Factory;

    public TurboDBAdapterTests()
    {
        // The platform is used only for the path of the shipped empty database.
        var platform = new PlatformLinux(userMode: true);
        File.Copy(Path.Combine(platform.EmptyDataBasePath, "jalvorio.net.v3.tdbd"), Path.Combine(m_Dir, "jalvorio.net.v3.tdbd"));
        // This points the adapter at the temporary copy.
        m_Db = new DbAdapter(new TransferFactory(), platform) { DatabaseDirectory = m_Dir };
        m_Factory = m_Db.GetDatabaseAdapterFactory();
    }

    public void Dispose() => Directory.Delete(m_Dir, true);

    private long FileSize => new FileInfo(m_Db.FullDataBasePath).Length;

    [Fact]
    public void OpenSetsDirtyAndLastOpenedAndChecksAndCompressesWhenDirty()
    {
        var system = m_Factory.GetSystemAdapter();
        var before = DateTime.Now;
        // Opening gives the schema version of the file.
        Assert.Equal(DatabaseSchema.Version3, m_Db.OpenDatabase());
        var info = system.Read(1)!;
        // The fresh copy opens dirty and is packed on opening, so LastPacked moves too.
        Assert.True(info.Dirty && info.LastOpened >= before && info.LastPacked >= before);

        // closed clean and packed lately: no compress
        m_Db.CloseDatabase();
        Assert.False(system.Read(1)!.Dirty);
        // Free pages are left behind, so a compress would shrink the file and become visible.
        GrowAndEmpty();
        long size = FileSize;
        m_Db.OpenDatabase();
        // The unchanged size shows that no compress took place.
        Assert.Equal(size, FileSize);

        // dirty (never closed): compressed
        m_Db.OpenDatabase();
        Assert.True(FileSize < size);

        // dirty and damaged in a table that opening never reads (Messages): check and repair make open fail
        DamageMessagesTable();
        Assert.ThrowsAny<Exception>(() => m_Db.OpenDatabase());
    }

    [Fact]
    public void DataIsStoredAndFoundByIdAndByReference()
    {
        var data = m_Factory.GetDataAdapter();
        // Insert gives the number of rows written.
        Assert.Equal(1, data.Insert(Data(7, "CUSTA00000", "KBA1", s_T0)));
        var blob = Data(8, "DEVYY00001", "KBA2", s_T0);
        (blob.DataType, blob.BlobData) = (DataType.Blob, [1, 2, 3]);
        data.Insert(blob);
        var order = Data(9, "DEVYY00001", "", s_T0);
        (order.ReferenceId, order.OrderNumber, order.Position) = (ReferenceId.OrderNumber, "A-1", 2);
        data.Insert(order);

        var read = data.Read(7)!;
        // TypeId comes from DId[5..], so "CUSTA00000" gives "00000". DataLength 7 is the length of
        // "payload".
        Assert.Equal(("CUSTA00000", "00000", "LOC1", s_T0, Operation.Insert, ReferenceId.Kba, "KBA1", DataType.Text, "payload", 7),
            (read.DId, read.TypeId, read.DLoc, read.TimeStamp, read.Operation, read.ReferenceId, read.VehicleKba, read.DataType, read.Data, read.DataLength));
        Assert.Equal([1, 2, 3], data.Read(8)!.BlobData);
        Assert.Equal(9, data.GetMaxId());

        Assert.Equal(7, data.GetByReference("CUSTA00000", null, ReferenceId.Kba, "KBA1", 0, s_T0)?.Id);
        // The time stamp must match exactly, and one second later finds nothing.
        Assert.Null(data.GetByReference("CUSTA00000", null, ReferenceId.Kba, "KBA1", 0, s_T0.AddSeconds(1)));
        Assert.Equal(8, data.GetByReference("DEVYY00001", "LOC1", ReferenceId.Kba, "KBA2", 0, s_T0)?.Id);
        // A default time stamp means no time filter. The position must match, so 2 is found and 3
        // is not.
        Assert.Equal(9, data.GetByReference("DEVYY00001", null, ReferenceId.OrderNumber, "A-1", 2, default)?.Id);
        Assert.Null(data.GetByReference("DEVYY00001", null, ReferenceId.OrderNumber, "A-1", 3, default));
        // customer services share their data by type: another customer finds it
        Assert.Equal(7, data.GetByTypeReference("CUSTB00000", null, ReferenceId.Kba, "KBA1", 0, default)?.Id);
        Assert.Null(data.GetByTypeReference("CUSTB00000", "LOC2", ReferenceId.Kba, "KBA1", 0, default));

        Assert.Equal(1, data.Delete(read));
        Assert.Null(data.Read(7));
    }

    [Theory]
    [InlineData("CUSTA00000", "WDB*", "all", "1,2,3")]     // customer: all customer data
    [InlineData("CUSTA00000", "WDB*", "latest", "3")]
    [InlineData("CUSTA00000", "WDB*", "since", "2,3")]
    [InlineData("CUSTA00000", "WDB4*", "all", "2")]
    [InlineData("DEVYY00001", "*", "all", "5")]            // specific DId
    [InlineData("DEVZZM2M09", "WDB*", "all", "4")]         // M2M: all M2M data
    [InlineData("NETMN*****", "*1*", "all", "1,4,5")]      // data storage: everything
    [InlineData("CUSTA00000", "XYZ*", "all", "")]
    public void DataStorageQueryMatchesWildcardsAndLatest(string did, string value, string mode, string expected)
    {
        var data = m_Factory.GetDataAdapter();
        data.Insert(Data(1, "CUSTA00000", "WDB123", s_T0));
        data.Insert(Data(2, "CUSTA00000", "WDB456", s_T0.AddHours(1)));
        data.Insert(Data(3, "CUSTB00000", "WDB789", s_T0.AddHours(2)));
        data.Insert(Data(4, "DEVXXM2M01", "WDB111", s_T0.AddHours(3)));
        data.Insert(Data(5, "DEVYY00001", "VW1", s_T0.AddHours(4)));
        data.Insert(Data(6, "CUSTA00000", "WDB000", s_T0, text: ""));  // no data: never an answer
        // The mode is passed through ts. A default value means all rows, a value of one tick means
        // the latest only, and any other value means rows at or after that time. For "since" that
        // is s_T0+1h, so rows 2 and 3 match.
        var ts = mode switch { "latest" => new DateTime(1), "since" => s_T0.AddHours(1), _ => default };

        var results = data.RunDataStorageQuery(did, ReferenceId.Kba, value, 0, ts).ToArray();

        // Sorting makes the comparison independent of the order of the query result.
        Assert.Equal(expected, string.Join(",", results.Select(r => r.Id).Order()));
    }

    [Theory]
    [InlineData("CUSTA00000", 0, 1)]    // exact id+1
    [InlineData("CUSTA00000", 1, 7)]    // 2 is M2M, 3-6 not for us: the next one
    [InlineData("CUSTA00000", 7, 9)]
    [InlineData("CUSTA00000", 9, 0)]
    [InlineData("DEVYYM2M01", 0, 2)]    // id+1 is a customer header: not for M2M
    [InlineData("DEVYYM2M01", 2, 8)]
    [InlineData("DEVYYM2M01", 8, 0)]
    public void NextHeaderForAServiceAfterItsLastRecord(string did, int lastId, int expected)
    {
        var headers = m_Factory.GetHeaderAdapter();
        Assert.Equal(1, headers.Insert(Header(1, "CUSTB00000")));
        headers.Insert(Header(2, "DEVXXM2M02"));
        headers.Insert(Header(3, "CUSTB00000", dloc: "RCV1"));           // from our own location
        headers.Insert(Header(4, "CUSTB00000", receiver: "OTHERLOC"));   // for another location
        headers.Insert(Header(5, "CUSTB00000", queryFlag: true));        // query already answered
        headers.Insert(Header(6, "CUSTB00000", minPrio: 3));             // below our priority
        headers.Insert(Header(7, "CUSTB00000", receiver: "RCV1", minPrio: 9));
        headers.Insert(Header(8, "DEVXXM2M02"));
        headers.Insert(Header(9, "CUSTB00000"));

        // A DId ending in 00000 is a customer service, and all others are taken as M2M here.
        var qs = did.EndsWith("00000") ? QueryService.Customer : QueryService.M2M;
        // lastId is exclusive: the result is the first suitable header with a higher id, and 0
        // below means none follows.
        var next = headers.GetByServiceDLocPrioId(qs, did, "RCV1", 5, lastId);

        Assert.Equal(expected, next?.Id ?? 0);
        // Each header's DataId equals its Id, because the helper defaults to that.
        if (next != null) Assert.Equal((next.Id, false, "SND1"), (next.DataId, next.QueryFlag, next.DLoc));
    }

    [Fact]
    public void MessageInsertGivesItsId()
    {
        var messages = (TurboDBMessageAdapter)m_Factory.GetMessageAdapter();
        var first = Message("first");
        var second = Message("second");

        // Each Insert gives 1 row and writes the new id into the object passed in.
        Assert.Equal((1, 1), (messages.Insert(first), messages.Insert(second)));

        Assert.Equal((1, 2), (first.Id, second.Id));
        var read = messages.Read(2);
        Assert.Equal(("second", MessageSeverity.Warning, 42, "DEVYY00001"), (read.Text, read.Severity, read.Number, read.DId));
    }

    [Fact]
    public void ServiceContextsAreInsertedReadUpdatedAndReadAll()
    {
        var contexts = (TurboDBContextAdapter)m_Factory.GetContextAdapter();
        var a = Context("CUSTA00000", "Loc1", DateTime.Now);
        contexts.Insert(a);
        contexts.Insert(Context("NETMNPRKEY", "Loc2", DateTime.Now));

        // The lookup by "LOC1" finds the row stored as "Loc1", and the stored spelling is kept.
        var read = contexts.Read("CUSTA00000", "LOC1")!;
        // A logout that was never set reads back as 1111-11-11 11:11:11.
        Assert.Equal(("Loc1", 5, 2, 3, "desc Loc1", new DateTime(1111, 11, 11, 11, 11, 11)),
            (read.DLoc, read.DPrio, read.OutputQuality, read.InputQuality, read.Description, read.TimeOfLastLogout));

        (a.Description, a.IdOfLastRecordSent) = ("changed", 77);
        Assert.Equal(1, contexts.Update(a));

        var all = contexts.ReadAll().ToDictionary(c => c.DId);
        Assert.Equal(("changed", 77), (all["CUSTA00000"].Description, all["CUSTA00000"].IdOfLastRecordSent));
        // The type follows the DId when read: NETMNPRKEY was inserted as CustomerService yet reads
        // as PrivateKey.
        Assert.Equal(ServiceType.PrivateKey, all["NETMNPRKEY"].Type);
        Assert.Equal(2, all.Count);
    }

    [Fact]
    public void CleanupRemovesRowsOlderThanTheAgingAndGivesTheShareRemoved()
    {
        var settings = new SimpleRuntimeSettings
        {
            DataAging = TimeSpan.FromDays(10), OrderAging = TimeSpan.FromDays(5),
            M2mAging = TimeSpan.FromDays(2), ServiceAging = TimeSpan.FromDays(3)
        };
        var now = DateTime.Now;
        var data = m_Factory.GetDataAdapter();
        data.Insert(Data(1, "DEVYY00001", "K", now.AddDays(-11)));    // data aging
        data.Insert(Data(2, "DEVYY00001", "K", now.AddDays(-6)));
        data.Insert(Data(3, "CUSTA00000", "K", now.AddDays(-6)));     // order aging
        data.Insert(Data(4, "CUSTA00000", "K", now.AddDays(-1)));
        data.Insert(Data(5, "DEVXXM2M01", "K", now.AddDays(-3)));     // M2M aging
        data.Insert(Data(6, "DEVXXM2M01", "K", now.AddDays(-1)));
        data.Insert(Data(7, "DEVYYXXCFG", "K", now.AddMinutes(-10))); // configuration: 5 minutes
        var remote = Data(8, "DEVYY00001", "K", now.AddMinutes(-10)); // remote ('R'): 5 minutes
        remote.ReferenceId = ReferenceId.Default;
        data.Insert(remote);
        var headers = (TurboDBHeaderAdapter)m_Factory.GetHeaderAdapter();
        headers.Insert(Header(1, "DEVYY00001", ts: now.AddDays(-6)));   // order aging
        headers.Insert(Header(2, "CUSTA00000", dataId: 99));           // customer header without data
        headers.Insert(Header(3, "CUSTA00000", dataId: 4));
        // A non-customer header without data is kept.
        headers.Insert(Header(4, "DEVYY00001", dataId: 99));
        headers.Insert(Header(5, "DEVYYXXCFG", ts: now.AddMinutes(-10)));
        var contexts = m_Factory.GetContextAdapter();
        // This login is older than ServiceAging, 3 days, so the context goes.
        contexts.Insert(Context("CUSTA00000", "OLD", now.AddDays(-4)));
        contexts.Insert(Context("CUSTA00000", "NEW", now));

        Assert.Equal(62, m_Db.Cleanup(settings));   // removed: data 5 of 8, headers 3 of 5

        // 62 is the share of data and header rows removed: 8 of 13 is 61.5%. The context removed
        // is not part of the share.
        Assert.Equal([2, 4, 6], Enumerable.Range(1, 8).Where(id => data.Read(id) != null));
        Assert.Equal([3, 4], Enumerable.Range(1, 5).Where(id => headers.Read(id) != null));
        Assert.Equal("NEW", Assert.Single(contexts.ReadAll()).DLoc);
    }

    [Fact]
    public void RebuildCompactsAndKeepsTheData()
    {
        // Id 1000 lies outside the 1..40 that GrowAndEmpty inserts and deletes.
        m_Factory.GetDataAdapter().Insert(Data(1000, "DEVYY00001", "KEEP", s_T0));
        GrowAndEmpty();
        long size = FileSize;

        m_Db.RebuildDatabase();

        Assert.True(FileSize < size);
        Assert.Equal("KEEP", m_Factory.GetDataAdapter().Read(1000)?.VehicleKba);
    }

    /// <summary>
    /// 40 rows of 8000 characters, about 320 KB, are inserted and deleted again, so the file keeps
    /// free pages that only a compress or rebuild gives back.
    /// </summary>
    private void GrowAndEmpty()
    {
        var data = m_Factory.GetDataAdapter();
        var rows = Enumerable.Range(1, 40).Select(id => Data(id, "DEVYY00001", "GROW", s_T0, new string('x', 8000))).ToList();
        rows.ForEach(row => data.Insert(row));
        rows.ForEach(row => data.Delete(row));
    }

    /// <summary>
    /// The file has SQLite's layout: rootpage is 1-based, so page p starts at (p - 1) * page_size.
    /// The connection is closed before the file is written.
    /// </summary>
    private void DamageMessagesTable()
    {
        long page, pageSize;
        using (var con = new TurboDBConnection(m_Db.FullDataBasePath))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT rootpage FROM sqlite_master WHERE name = 'Messages'";
            page = (long)cmd.ExecuteScalar();
            cmd.CommandText = "PRAGMA page_size";
            pageSize = (long)cmd.ExecuteScalar();
        }

        using var file = File.OpenWrite(m_Db.FullDataBasePath);
        file.Position = (page - 1) * pageSize;
        file.Write(new byte[16].Select(_ => (byte)0xEE).ToArray());
    }

    /// <summary>
    /// TypeId is DId from index 5 on, so every DId passed in needs at least 5 characters.
    /// </summary>
    private IDataTransferObject Data(int id, string did, string kba, DateTime ts, string text = "payload")
    {
        var d = m_Db.TransferFactory.GetDataTransferObject();
        (d.Id, d.Version, d.DId, d.TypeId, d.DLoc, d.TimeStamp, d.Operation) = (id, "1", did, did[5..], "LOC1", ts, Operation.Insert);
        (d.ReferenceId, d.VehicleKba, d.DataType, d.Data, d.DataLength) = (ReferenceId.Kba, kba, DataType.Text, text, text.Length);
        return d;
    }

    /// <summary>
    /// A receiver of ten '*' matches any location. ts defaults to now, so cleanup keeps the header
    /// unless a test sets it older.
    /// </summary>
    private IHeaderTransferObject Header(int id, string did, string dloc = "SND1", string receiver = "**********",
        int minPrio = 5, bool queryFlag = false, int? dataId = null, DateTime? ts = null)
    {
        var h = m_Db.TransferFactory.GetHeaderTransferObject();
        (h.Id, h.Version, h.DId, h.TypeId, h.DLoc, h.DIdReceiver, h.DLocReceiver) = (id, "1", did, did[5..], dloc, "", receiver);
        (h.TimeStamp, h.Operation, h.ReferenceId, h.MinPrio, h.QueryFlag, h.DataId) = (ts ?? DateTime.Now, Operation.Insert, ReferenceId.Kba, minPrio, queryFlag, dataId ?? id);
        return h;
    }

    private IMessageTransferObject Message(string text)
    {
        var m = m_Db.TransferFactory.GetMessageTransferObject();
        (m.Version, m.DId, m.DLoc, m.TimeStamp, m.Number, m.Severity, m.Text) = ("1", "DEVYY00001", "LOC1", s_T0, 42, MessageSeverity.Warning, text);
        return m;
    }

    private IServiceContext Context(string did, string dloc, DateTime login)
    {
        var c = m_Db.TransferFactory.GetServiceContextObject(ServiceType.CustomerService);
        (c.DId, c.DLoc, c.TimeOfLastLogin, c.DPrio, c.OutputQuality, c.InputQuality, c.Description) = (did, dloc, login, 5, 2, 3, "desc " + dloc);
        return c;
    }
}
