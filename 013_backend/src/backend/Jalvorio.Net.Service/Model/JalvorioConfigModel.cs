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
    public Interfaces.Enums.Authentication Authentication { get; set; }
    public List<AuthenticationValue> AuthenticationValues { get; }
    public List<CultureValue> CultureValues { get; }
    public int DataAging { get; set; }
    public bool DataStorage { get; set; }
    public List<EncodingValue> EncodingValues { get; }
    public string Language { get; set; } = null!;
    public LogLevel LogLevel { get; set; } = null!;
    public List<LogLevelValue> LogLevelValues { get; }
    public int M2MAging { get; set; }
    public int NonUnicodeEncoding { get; set; }
    public int OrderAging { get; set; }
    public Role Role { get; set; }
    public List<RoleValue> RoleValues { get; } 
    public int ServiceAging { get; set; }
    public Interfaces.Enums.TimeSyncMode SyncMode { get; set; }
    public List<TimeSyncModeValue> TimeSyncValues { get; }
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
      this.DataAging = (int)configuration.DataAging.TotalDays;
      this.ServiceAging = (int)configuration.ServiceAging.TotalDays;
      this.M2MAging = (int)configuration.M2mAging.TotalDays; 
      this.OrderAging = (int)configuration.OrderAging.TotalDays;
      this.DataStorage = configuration.DataStorage == InternalDataStorage.Classic;
    }
    
    public ConfigChangeType Update(IRuntimeSettings configuration, JalvorioConfigModel newConfig)
    {
      var ret = ConfigChangeType.None;
      
      if (this.Authentication != newConfig.Authentication)
      {
        this.Authentication = newConfig.Authentication;
        configuration.AuthenticationLevel = this.Authentication;

        ret |= ConfigChangeType.RestartService;
      }
      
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
      
      return ret;
    }
    #endregion
}
