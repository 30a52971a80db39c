/*
 * Abstracts the host system: folders, version, platform type, OS and runtime descriptions, name
 * lookup by IP, setting the date, and user sign-in.
 */
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Platform;

public interface ISystemPlatform
{
  string AppDir { get; }

  string DatabaseDir { get; }

  string EmptyDataBasePath { get; }

  string LogDir { get; }

  int MajorVersion { get; }

  PlatformType Platform { get; }

  bool UserMode { get; }

  /// <summary>
  /// The token comes back through an out parameter, outside the Task; the same nint goes to
  /// IsAdminUser and FreeUserToken.
  /// </summary>
  Task<LoginResult> AuthenticateUserAsync(string user, string password, string oneTimeCode, out nint token);

  void FreeUserToken(nint token);

  string GetFriendlyOsName();

  string GetNameFromIp(string ip);

  string GetRunTimeInfo();

  bool IsAdminUser(string user, nint token);

  bool SetDate(DateTime date);
}
