namespace Jalvorio.Net.Tests.Database;

using Jalvorio.Net.DataHandler;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Kernel;
using Jalvorio.Net.SimpleConfig;
using Jalvorio.Net.Tests.Portal;
using Jalvorio.Net.TurboDBAdapter;
using Xunit;

/// <summary>
/// The test runs in the PortalFixture collection, so it never runs in parallel with the other tests
/// there.
/// </summary>
[Collection(nameof(PortalFixture))]
public class DataEngineTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)] // a current one that cannot be opened is kept as a backup, and the start goes on with an empty one
    public void DatabaseOfTheOldNameIsTakenOverWhenTheCurrentOneIsMissing(bool damaged)
    {
        var dir = Directory.CreateTempSubdirectory("jv-engine").FullName;
        var platform = PortalFixture.PlatformIn(dir);
        try
        {
            var transferFactory = new TransferFactory();
            var database = new TurboDBAdapter(transferFactory, platform);
            Directory.CreateDirectory(platform.DatabaseDir);
            // The shipped empty database is copied under the old name, so the current one starts
            // missing.
            File.Copy(Path.Combine(platform.EmptyDataBasePath, database.DataBaseName), Path.Combine(platform.DatabaseDir, database.OldDataBaseName));
            var old = new TurboDBAdapter(transferFactory, platform, database.OldDataBaseName);
            var message = transferFactory.GetMessageTransferObject();
            (message.Version, message.DId, message.DLoc, message.TimeStamp, message.Severity, message.Text) = ("1", "OLDDB00001", "LOC1", DateTime.Now, MessageSeverity.Message, "kept");
            // This message marks the old database, so a takeover can be seen in the current one.
            old.GetDatabaseAdapterFactory().GetMessageAdapter().Insert(message);
            // A current file that cannot be opened should not be replaced by the old one.
            if (damaged) File.WriteAllText(Path.Combine(platform.DatabaseDir, database.DataBaseName), "damaged");

            var infrastructure = TestDouble.Of<IInfrastructure>(("Platform", platform), ("Settings", new SimpleRuntimeSettings()),
                ("DomainFactory", new MilanixDomainFactory()), ("TransferFactory", transferFactory), ("JalvorioInfo", TestDouble.Of<IJalvorioInfo>()));
            // The constructor does the takeover or the backup. The engine itself is not used
            // afterwards.
            _ = new DataEngine(infrastructure, new MilanixAdapter.MilanixAdapter(new Serializer.Serializer()), database, new RunTimeInfo());

            var messages = (TurboDBMessageAdapter)database.GetDatabaseAdapterFactory().GetMessageAdapter();
            // A damaged current file ends with an empty database, so the old message is not found.
            Assert.Equal(damaged ? null : "kept", messages.Read(message.Id)?.Text.Trim());
            Assert.Equal(damaged ? 1 : 0, Directory.GetFiles(platform.DatabaseDir, "*.backup-*").Length);
            // The database must be closed first, so that the folder can be deleted.
            database.CloseDatabase();
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
