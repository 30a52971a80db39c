namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// Which login the web UI requires.
/// </summary>
public enum Authentication
{
    Off,
    UserLoginRequired,
    AdminLoginRequired,

    /// <summary>
    /// Alias of Off: the web UI asks for no login.
    /// </summary>
    RequireNone = Off
}
