namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The possible states a service can have.
/// </summary>
public enum ServiceState
{
    /// <summary>
    /// Offline is zero, the default. Aliases below group states by whether data is kept, so compare
    /// by value, not by name.
    /// </summary>
    Offline,
    OnRegain,
    Online,
    Queued,

    // connected, login not handled yet, or closed with its logout pending (MilanixPortal)
    NormalLife,
    ShuttingDown,
    Error,

    // not connected: initial state, never logged in (MilanixPortal), logged out
    Undefined = Offline,
    Inactive = Offline,
    Disconnected = Offline,

    // data may be kept for the service: ReadyLogic fetches it on the next Ready ("on regain, data buffered")
    Connected = OnRegain,
    onlinewithdata = OnRegain,
    offlinewithdata = OnRegain,
    InProcess = OnRegain,

    // nothing kept: new data is sent directly when the service is ready
    Waiting = Online,
    LoggedIn = Online,
    onlinewithoutdata = Online,
    WaitingForInput = Online,
    ConnectionEstablished = Online,

    LoggingIn = NormalLife,
    Processing = NormalLife
}
