namespace Jalvorio.Net.Interfaces.Eventhandler;

/// <summary>
/// The event data of <c>IInfrastructure.ConfigChanged</c>.
/// </summary>
public class ConfigChangedEventHandler : EventArgs;
