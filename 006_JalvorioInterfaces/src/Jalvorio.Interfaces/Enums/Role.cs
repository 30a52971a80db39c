namespace Jalvorio.Net.Interfaces.Enums;

public enum Role
{ 
  AlwaysActive,
  Backup,
  MobilePassive,
  Unknown
}
