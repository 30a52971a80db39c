using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Jalvorio.Net.SimpleConfig;

/// <summary>
/// The settings (runtime settings and licence configuration), kept in one JSON file in the platform's AppDir.
/// </summary>
public class SimpleConfiguration : IConfigurationAdapter
{
  public const string SettingsFileName = "settings.json";

  private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();

  private readonly string m_FileName;
  private readonly ISystemPlatform m_Platform;
  private readonly SettingsFile m_Settings;
  private readonly SettingsView m_View;

  public SimpleConfiguration(ISystemPlatform platform)
  {
    m_Platform = platform;
    // For example, AppDir "/opt/app" gives "/opt/app/settings.json", and JsonReader's backup is
    // then "/opt/app/settings.json.bak".
    m_FileName = Path.Combine(platform.AppDir, SettingsFileName);

    // JsonReader falls back to the .bak file; without either the defaults of a new SimpleRuntimeSettings (= GetDefaultSettings)
    m_Settings = JsonReader<SettingsFile>.Read(m_FileName) ?? new SettingsFile();
    // The view wraps the same Runtime object as m_Settings. Writes through SyncMode, Mode or
    // LocationTriggerData therefore end up in the saved file.
    m_View = new SettingsView(m_Settings.Runtime, platform);
    s_Logger.Info("SimpleConfiguration: settings file " + m_FileName);
  }

  public string AppDir => m_Platform.AppDir;

  public string LogDir => m_Platform.LogDir;

  public string DatabaseDir => m_Platform.DatabaseDir;

  // DataBaseType names no database: there is only the one
  public DataBaseType DataBaseUsed => default;

  public bool UserMode => m_Platform.UserMode;

  public IAgingConfiguration GetAgingConfiguration() => m_Settings.Runtime;

  public IDataStorageConfiguration GetDataStorageConfiguration() => m_View;

  public IDBConfiguration GetDBConfiguration() => m_View;

  public ILicenseConfiguration GetLicenseConfiguration() => m_Settings.License;

  public IM2MConfiguration GetM2MConfiguration() => m_View;

  public IRuntimeSettings GetRuntimeConfiguration() => m_Settings.Runtime;

  public ITimesyncConfiguration GetTimesyncConfiguration() => m_View;

  public Task ResetAsync()
  {
    // Reset changes the object in place, so m_View and callers holding GetRuntimeConfiguration
    // keep seeing current values. The licence part is not reset.
    m_Settings.Runtime.Reset();
    return SaveAsync();
  }

  /// <summary>
  /// Blocks the calling thread until the write task finishes. Exceptions from the write surface
  /// here.
  /// </summary>
  public void Save() => SaveAsync().GetAwaiter().GetResult();

  public Task SaveAsync() => JsonWriter<SettingsFile>.WriteAsync(m_Settings, m_FileName);

  /// <summary>
  /// The content of the settings file.
  /// </summary>
  private class SettingsFile
  {
    /// <summary>
    /// A section missing from the file keeps these defaults after deserialization.
    /// </summary>
    public SimpleRuntimeSettings Runtime { get; set; } = new();
    public SimpleLicenseConfiguration License { get; set; } = new();
  }

  /// <summary>
  /// The runtime settings and the platform's database paths under the names of the older configuration interfaces.
  /// </summary>
  private class SettingsView : ITimesyncConfiguration, IDataStorageConfiguration, IM2MConfiguration, IDBConfiguration
  {
    private readonly SimpleRuntimeSettings m_Runtime;
    private readonly ISystemPlatform m_Platform;

    public SettingsView(SimpleRuntimeSettings runtime, ISystemPlatform platform)
    {
      m_Runtime = runtime;
      m_Platform = platform;
    }

    /// <summary>
    /// The setter writes into the shared runtime settings and does not save.
    /// </summary>
    public TimeSyncMode SyncMode { get => m_Runtime.SyncMode; set => m_Runtime.SyncMode = value; }

    // SimpleRuntimeSettings.SyncDifference counts seconds
    public TimeSpan SyncDifference => TimeSpan.FromSeconds(m_Runtime.SyncDifference);

    public InternalDataStorage Mode { get => m_Runtime.DataStorage; set => m_Runtime.DataStorage = value; }

    public string LocationTriggerData { get => m_Runtime.LocationTrigger; set => m_Runtime.LocationTrigger = value; }

    /// <summary>
    /// Comes from the platform, not from the settings file, and is never saved.
    /// </summary>
    public string DataBaseDirectory => m_Platform.DatabaseDir;

    public string EmptyDataBasePath => m_Platform.EmptyDataBasePath;
  }
}
