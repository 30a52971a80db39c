namespace Jalvorio.Net.Tests.Config;

using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.SimpleConfig;
using Jalvorio.Net.Tests.Portal;
using Xunit;

public sealed class SimpleConfigurationTests : IDisposable
{
    // only AppDir is read by SimpleConfiguration's load and save
    private readonly ISystemPlatform m_Platform = TestDouble.Of<ISystemPlatform>(("AppDir", Directory.CreateTempSubdirectory("jvcfg").FullName));

    /// <summary>
    /// This removes settings.json together with its .bak file.
    /// </summary>
    public void Dispose() => Directory.Delete(m_Platform.AppDir, true);

    [Fact]
    public async Task SavedSettingsLoadAgain()
    {
        var config = new SimpleConfiguration(m_Platform);
        // These values are set so that reading them back proves they came from the file.
        Change(config, Role.MobilePassive, "de");
        ((SimpleLicenseConfiguration)config.GetLicenseConfiguration()).ComputerKey = "PC-42";
        await config.SaveAsync();

        // A second instance on the same folder can only know these values from disk.
        var loaded = new SimpleConfiguration(m_Platform);
        var runtime = loaded.GetRuntimeConfiguration();
        Assert.Equal(Role.MobilePassive, runtime.Role);
        Assert.Equal("de", runtime.Language);
        Assert.Equal(TimeSpan.FromDays(7), loaded.GetAgingConfiguration().DataAging);
        Assert.Equal(InternalDataStorage.Classic, loaded.GetDataStorageConfiguration().Mode);
        Assert.Equal(TimeSyncMode.Off, loaded.GetTimesyncConfiguration().SyncMode);
        Assert.Equal("52.1;8.6;500", loaded.GetM2MConfiguration().LocationTriggerData);
        Assert.Equal(866, runtime.NonUnicodeEncoding);
        Assert.Equal("PC-42", ((SimpleLicenseConfiguration)loaded.GetLicenseConfiguration()).ComputerKey);
    }

    [Fact]
    public async Task ResetRestoresAndSavesTheDefaults()
    {
        var config = new SimpleConfiguration(m_Platform);
        Change(config, Role.MobilePassive, "de");
        // The synchronous save leaves changed values on disk, which the reset then has to
        // overwrite.
        config.Save();
        await config.ResetAsync();

        var defaults = new SimpleRuntimeSettings();
        // The defaults must hold both in memory and after loading the file again.
        foreach (var runtime in new[] { config.GetRuntimeConfiguration(), new SimpleConfiguration(m_Platform).GetRuntimeConfiguration() })
        {
            Assert.Equal(defaults.Role, runtime.Role);
            Assert.Equal(defaults.DataAging, runtime.DataAging);
            Assert.Equal(defaults.DataStorage, runtime.DataStorage);
            Assert.Equal(defaults.SyncMode, runtime.SyncMode);
            Assert.Equal(defaults.NonUnicodeEncoding, runtime.NonUnicodeEncoding);
        }
    }

    [Fact]
    public async Task DamagedFileFallsBackToTheBackup()
    {
        var config = new SimpleConfiguration(m_Platform);
        Change(config, Role.MobilePassive, "de");
        await config.SaveAsync();
        Change(config, Role.Backup, "en");
        await config.SaveAsync(); // the first save becomes settings.json.bak

        // Cut-off JSON makes settings.json unreadable.
        File.WriteAllText(Path.Combine(m_Platform.AppDir, SimpleConfiguration.SettingsFileName), "{ \"Runtime\": { \"Role\": ");

        var runtime = new SimpleConfiguration(m_Platform).GetRuntimeConfiguration();
        // These are the values of the first save, which only the backup holds.
        Assert.Equal(Role.MobilePassive, runtime.Role);
        Assert.Equal("de", runtime.Language);
    }

    [Fact]
    public async Task LockedFileIsKeptAndTheBackupRead()
    {
        var config = new SimpleConfiguration(m_Platform);
        Change(config, Role.MobilePassive, "de");
        await config.SaveAsync();
        await config.SaveAsync(); // the first save becomes settings.json.bak

        var file = Path.Combine(m_Platform.AppDir, SimpleConfiguration.SettingsFileName);
        // With FileShare.None the loader cannot open settings.json at all. This is a different
        // case from a file that opens but is empty or damaged.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) // locked by another writer
        {
            Assert.Equal(Role.MobilePassive, new SimpleConfiguration(m_Platform).GetRuntimeConfiguration().Role);
        }

        Assert.True(File.Exists(file)); // not deleted as an empty one
    }

    /// <summary>
    /// These are the values the tests read back.
    /// </summary>
    private static void Change(SimpleConfiguration config, Role role, string language)
    {
        var runtime = config.GetRuntimeConfiguration();
        runtime.Role = role;
        runtime.Language = language;
        runtime.NonUnicodeEncoding = 866;
        config.GetAgingConfiguration().DataAging = TimeSpan.FromDays(7);
        config.GetDataStorageConfiguration().Mode = InternalDataStorage.Classic;
        config.GetTimesyncConfiguration().SyncMode = TimeSyncMode.Off;
        config.GetM2MConfiguration().LocationTriggerData = "52.1;8.6;500";
    }
}
