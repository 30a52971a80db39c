namespace Jalvorio.Net.Interfaces.Enums;

public enum Role
{ 
  /// <summary>
  /// AlwaysActive is zero, so an unset role reads as always active.
  /// </summary>
  AlwaysActive,
  Backup,
  MobilePassive,
  Unknown,
  // a mobile instance as seen by the broadcast logic
  Mobile_Off,
  // another instance timed out with an unknown role (JalvorioInternalData)
  Inactive,

  // "+Stationary": always active when licensed (BroadcastLogic)
  NotAssigned = AlwaysActive,
  Master = AlwaysActive,
  Mobile_Passive = MobilePassive,
  Undefined = Unknown
}
