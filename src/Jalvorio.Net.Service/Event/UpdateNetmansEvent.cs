namespace Jalvorio.Net.Service.Event;

/// <summary>
/// The list of Jalvorio instances on the LAN has changed (published by ServiceInfrastructure.OnUpdateNetmans).
/// </summary>
public class UpdateNetmansEvent;
