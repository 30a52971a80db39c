namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The possible states a service can have.
/// </summary>
public enum ServiceState
{
    Offline,
    OnRegain,
    Online,
    Queued
}
