namespace Jalvorio.Net.Interfaces.Enums;

public enum Role
{ 
  AlwaysActive,
  Backup,
  MobilePassive,
  Unknown,
  // a mobile instance as seen by the broadcast logic (007)
  Mobile_Off,
  // another instance timed out with an unknown role (015)
  Inactive,

  // "+Stationary": always active when licensed (007)
  NotAssigned = AlwaysActive,
  Master = AlwaysActive,
  Mobile_Passive = MobilePassive,
  Undefined = Unknown
}
