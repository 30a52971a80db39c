namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The platform the program runs on.
/// </summary>
public enum PlatformType
{
    /// <summary>
    /// Windows is zero, the default when no platform is set.
    /// </summary>
    Windows,
    Linux,
    PlatformMac,
    Synology
}
