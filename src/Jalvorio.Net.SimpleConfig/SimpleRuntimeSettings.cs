/*
 * Holds runtime and data-aging settings as JSON-serializable properties. The constructor records
 * the entry assembly version and then applies the Reset defaults. Update copies every settable
 * property from another IRuntimeSettings, and GetDefaultSettings returns a fresh instance with
 * default values. Language is stored in lower case and ignores empty input.
 */
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using System;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading;

namespace Jalvorio.Net.SimpleConfig;

/// <summary>
/// A simple implementation of runtime settings that can be serialized to/from JSON.
/// </summary>
public class SimpleRuntimeSettings : IRuntimeSettings, IAgingConfiguration
{
  private string m_Language = string.Empty;

  public SimpleRuntimeSettings()
  {
    // GetEntryAssembly can return null, in which case Version becomes "unknown".
    var version = Assembly.GetEntryAssembly()?.GetName().Version;
    Version = version != null ? version.ToString() : "unknown";
    // LocationTrigger needs its starting value here because Reset never sets it.
    LogLevel = LocationTrigger = BlockedAdapter = string.Empty;
    Reset();
  }

  public Authentication AuthenticationLevel{ get; set; }
  public bool IgnoreFailedLiVa { get; set; }
  public bool LiveStream { get; set; }

  public string Language
  {
    // Lowercases on read as well; an empty stored value falls back to the current UI culture's
    // two-letter code.
    get => !string.IsNullOrEmpty(m_Language) ? m_Language.ToLower() : Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
    set
    {
      // Null or empty input keeps the previous value, e.g. Update with an empty Language leaves
      // "de" unchanged; "DE" is stored as "de".
      if(!string.IsNullOrEmpty(value))
      {
        m_Language = value.ToLower();
      }
    }
  }

  public string LogLevel { get; set; }
  public Role Role { get; set; }
  public int NonUnicodeEncoding { get; set; }
  public string BlockedAdapter { get; set; }

  /// <summary>
  /// Has no setter and is excluded from JSON, so it always reflects the running assembly.
  /// </summary>
  [JsonIgnore]
  public string Version { get; }

  public TimeSpan DataAging { get; set; }
  public TimeSpan OrderAging { get; set; }
  public TimeSpan ServiceAging { get; set; }
  public TimeSpan M2mAging { get; set; }

  public InternalDataStorage DataStorage { get; set; }
  public string LocationTrigger { get; set; }
  public int SyncDifference { get; set; }
  public TimeSyncMode SyncMode { get; set; }

  /// <summary>
  /// Version is not copied. Language goes through its setter, so an empty source value is skipped.
  /// </summary>
  public void Update(IRuntimeSettings settings)
  {
    Role = settings.Role;
    DataStorage = settings.DataStorage;
    SyncMode = settings.SyncMode;
    SyncDifference = settings.SyncDifference;
    NonUnicodeEncoding = settings.NonUnicodeEncoding;
    ServiceAging = settings.ServiceAging;
    OrderAging = settings.OrderAging;
    DataAging = settings.DataAging;
    M2mAging = settings.M2mAging;
    Language = settings.Language;
    AuthenticationLevel = settings.AuthenticationLevel;
    LogLevel = settings.LogLevel;
    LiveStream = settings.LiveStream;
    BlockedAdapter = settings.BlockedAdapter;
    LocationTrigger = settings.LocationTrigger;
    IgnoreFailedLiVa = settings.IgnoreFailedLiVa;
  }

  /// <summary>
  /// IgnoreFailedLiVa and LocationTrigger keep their current values.
  /// </summary>
  public void Reset()
  {
    AuthenticationLevel = Authentication.RequireNone;
    DataAging = TimeSpan.FromDays(1826);
    OrderAging = TimeSpan.FromDays(30);
    ServiceAging = TimeSpan.FromDays(60);
    M2mAging = TimeSpan.FromDays(60);
    LogLevel = "Info";
    NonUnicodeEncoding = 1252;
    Role = Role.Master;
    SyncDifference = 30;
    DataStorage = InternalDataStorage.None;
    LiveStream = false;
    Language = GetDefaultLanguage();
    BlockedAdapter = string.Empty;

    // Windows always gets Ntp; other systems get Network until the local clock passes the fixed
    // cutoff.
    if(OperatingSystem.IsWindows() || DateTime.Now > new DateTime(2026, 1, 1))
    {
      SyncMode = TimeSyncMode.Ntp;
    }
    else
    {
      SyncMode = TimeSyncMode.Network;
    }
  }

	/// <summary>
	/// Returns a new instance and leaves this one unchanged.
	/// </summary>
	public IRuntimeSettings GetDefaultSettings()
	{
		return new SimpleRuntimeSettings();
	}

  private string GetDefaultLanguage()
  {
    var lang = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToLower(); // must have a default from the beginning
    // Any other culture maps to "en", e.g. "fr" becomes "en" while "de" stays "de".
    return lang != "en" && lang != "de" ? "en" : lang;
  }
}
