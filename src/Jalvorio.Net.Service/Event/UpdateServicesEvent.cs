namespace Jalvorio.Net.Service.Event;

/// <summary>
/// A connected service has changed (published by ServiceInfrastructure.OnUpdateServices), for the Status page.
/// </summary>
public class UpdateServicesEvent;
