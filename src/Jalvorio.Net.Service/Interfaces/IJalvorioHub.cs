namespace Jalvorio.Net.Service.Interfaces;

/// <summary>
/// The methods the clients of the SignalR hub JalvorioHub offer.
/// </summary>
public interface IJalvorioHub
{
    /// <summary>
    /// Takes no arguments: the call only signals that the list changed.
    /// </summary>
    Task UpdateNetmans();

    Task UpdateServices();
}
