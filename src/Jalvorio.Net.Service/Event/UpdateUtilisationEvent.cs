namespace Jalvorio.Net.Service.Event;

/// <summary>
/// UtilisationMonitor has taken a new sample.
/// </summary>
public class UpdateUtilisationEvent;
