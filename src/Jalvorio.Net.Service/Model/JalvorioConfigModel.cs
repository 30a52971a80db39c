/*
 * Holds the values behind an editable settings form. Init copies them from IRuntimeSettings: each
 * aging TimeSpan becomes whole days, the log level string becomes an NLog LogLevel, and the
 * storage enum becomes a bool. Update compares this instance with a second model filled from the
 * form. For each group that differs, it copies the new values, writes them back to the same
 * IRuntimeSettings and ORs in a ConfigChangeType flag, so the caller knows what to restart. Update
 * compares against whatever Init loaded, so Init must run first. The read-only lists pair display
 * text with values for selection controls.
 */
using Jalvorio.Net.Interfaces;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Resources;
using Jalvorio.Net.Service.Extensions;
using NLog;
using Role = Jalvorio.Net.Interfaces.Enums.Role;

namespace Jalvorio.Net.Service.Model;

public class JalvorioConfigModel
{
    #region public properties
    /// <summary>
    /// The enum type is written with global:: because inside this class the bare name
    /// Authentication refers to this property.
    /// </summary>
    public global::Jalvorio.Net.Interfaces.Enums.Authentication Authentication { get; set; }
    public List<AuthenticationValue> AuthenticationValues { get; } =
    [
        new(Translations.AuthenticationOff, global::Jalvorio.Net.Interfaces.Enums.Authentication.Off),
        new(Translations.AuthenticationUser, global::Jalvorio.Net.Interfaces.Enums.Authentication.UserLoginRequired),
        new(Translations.AuthenticationAdmin, global::Jalvorio.Net.Interfaces.Enums.Authentication.AdminLoginRequired)
    ];
    public List<CultureValue> CultureValues { get; } = [new(Translations.English, "en"), new(Translations.German, "de")];
    public int DataAging { get; set; }
    public bool DataStorage { get; set; }
    /// <summary>
    /// The integer in each pair is the value stored in NonUnicodeEncoding. The text repeats that
    /// number followed by a label.
    /// </summary>
    public List<EncodingValue> EncodingValues { get; } =
    [
        new("874, Thai", 874), new("932, Japanese", 932), new("936, Simplified Chinese", 936), new("949, Korean", 949),
        new("950, Traditional Chinese", 950), new("1250, Central European", 1250), new("1251, Cyrillic", 1251),
        new("1252, Western Europe", 1252), new("1253, Greek", 1253), new("1254, Turkish", 1254), new("1255, Hebrew", 1255),
        new("1256, Arabic", 1256), new("1257, Baltic", 1257), new("1258, Vietnamese", 1258)
    ];
    /// <summary>
    /// Language and LogLevel stay null until Init assigns them.
    /// </summary>
    public string Language { get; set; } = null!;
    public LogLevel LogLevel { get; set; } = null!;
    /// <summary>
    /// NLog's Fatal and Off levels are not offered. A stored level of either still loads through
    /// Init but cannot be picked here.
    /// </summary>
    public List<LogLevelValue> LogLevelValues { get; } =
    [
        new("Trace", LogLevel.Trace), new("Debug", LogLevel.Debug), new("Information (Default)", LogLevel.Info),
        new("Warning", LogLevel.Warn), new("Error", LogLevel.Error)
    ];
    public int M2MAging { get; set; }
    public int NonUnicodeEncoding { get; set; }
    public int OrderAging { get; set; }
    public Role Role { get; set; }
    public List<RoleValue> RoleValues { get; } =
        [new(Translations.MobilePassive, Role.MobilePassive), new(Translations.AlwaysActive, Role.AlwaysActive)];
    public int ServiceAging { get; set; }
    public global::Jalvorio.Net.Interfaces.Enums.TimeSyncMode SyncMode { get; set; }
    public List<TimeSyncModeValue> TimeSyncValues { get; } =
    [
        new(Translations.ConfigTimeSyncOff, TimeSyncMode.Off),
        new(Translations.ConfigTimeSyncDefault, TimeSyncMode.SyncToClients),
        new(Translations.ConfigTimeSyncOnlyJalvorio, TimeSyncMode.SyncFromClient),
        new(Translations.ConfigTimeSyncJalvorioClients, TimeSyncMode.SyncFromToClients)
    ];
    #endregion
    
    #region public methods
    public void Init(IRuntimeSettings configuration)
    {
      this.Authentication = configuration.AuthenticationLevel; 
      this.Language = configuration.Language!;
      this.NonUnicodeEncoding = configuration.NonUnicodeEncoding;
      this.LogLevel = configuration.LogLevel.FromString();
      this.Role = configuration.Role;
      this.SyncMode = configuration.SyncMode;
      // The cast drops any fractional day. For example, 36 hours gives 1.5 TotalDays and is stored
      // as 1. If Update later writes the agings back, the setting becomes exactly one day.
      this.DataAging = (int)configuration.DataAging.TotalDays;
      this.ServiceAging = (int)configuration.ServiceAging.TotalDays;
      this.M2MAging = (int)configuration.M2mAging.TotalDays; 
      this.OrderAging = (int)configuration.OrderAging.TotalDays;
      // True only for Classic. Any other storage value maps to false, which Update writes back as
      // InMemory.
      this.DataStorage = configuration.DataStorage == InternalDataStorage.Classic;
    }
    
    public ConfigChangeType Update(IRuntimeSettings configuration, JalvorioConfigModel newConfig)
    {
      // Each block below compares a field, copies the new value, writes it to configuration and
      // adds a flag. Flags accumulate, so changing language and role together returns
      // LanguageChange | ChangeRole.
      var ret = ConfigChangeType.None;
      
      if (this.Authentication != newConfig.Authentication)
      {
        this.Authentication = newConfig.Authentication;
        configuration.AuthenticationLevel = this.Authentication;

        ret |= ConfigChangeType.RestartService;
      }
      
      // The four agings form one group. If any one differs, all four are copied and rewritten as
      // TimeSpan days, and RestartDatabase is added once.
      if (this.DataAging != newConfig.DataAging ||
          this.ServiceAging != newConfig.ServiceAging ||
          this.OrderAging != newConfig.OrderAging ||
          this.M2MAging != newConfig.M2MAging)
      {
        this.DataAging = newConfig.DataAging;
        this.ServiceAging = newConfig.ServiceAging;
        this.OrderAging = newConfig.OrderAging;
        this.M2MAging = newConfig.M2MAging;

        configuration.DataAging = TimeSpan.FromDays(this.DataAging);
        configuration.OrderAging = TimeSpan.FromDays(this.OrderAging);
        configuration.M2mAging = TimeSpan.FromDays(this.M2MAging);
        configuration.ServiceAging = TimeSpan.FromDays(this.ServiceAging);

        ret |= ConfigChangeType.RestartDatabase;
      }

      if (this.DataStorage != newConfig.DataStorage)
      {
        this.DataStorage = newConfig.DataStorage;
        // This is the inverse of the mapping in Init: true becomes Classic and false becomes
        // InMemory.
        configuration.DataStorage = this.DataStorage ? InternalDataStorage.Classic : InternalDataStorage.InMemory;
        ret |= ConfigChangeType.RestartProtocolEngine;
      }
      
      if (this.Language != newConfig.Language)
      {
        this.Language = newConfig.Language;
        configuration.Language = this.Language;
      
        ret |= ConfigChangeType.LanguageChange;
      }
      
      if (this.LogLevel != newConfig.LogLevel)
      {
        this.LogLevel = newConfig.LogLevel;
        // The level is stored by its Name, the same string that FromString turns back into a
        // LogLevel in Init.
        configuration.LogLevel = this.LogLevel.Name;
        ret |= ConfigChangeType.RestartAll;
      }
      
      if (this.NonUnicodeEncoding != newConfig.NonUnicodeEncoding)
      {
        this.NonUnicodeEncoding = newConfig.NonUnicodeEncoding;
        configuration.NonUnicodeEncoding = this.NonUnicodeEncoding;

        ret |= ConfigChangeType.EncodingChange;
      }
      
      if (this.Role != newConfig.Role)
      {
        this.Role = newConfig.Role;
        configuration.Role = this.Role;
      
        ret |= ConfigChangeType.ChangeRole;
      }
      
      if (this.SyncMode != newConfig.SyncMode)
      {
        this.SyncMode = newConfig.SyncMode;
        configuration.SyncMode = this.SyncMode;
      
        ret |= ConfigChangeType.RestartServices;
      }
      
      // Returns None when no field differs, and nothing is written to configuration in that case.
      return ret;
    }
    #endregion
}
