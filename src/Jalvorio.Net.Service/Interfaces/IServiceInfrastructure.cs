using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Service.Model;

namespace Jalvorio.Net.Service.Interfaces;

/// <summary>
/// The infrastructure of the service with the M2M location trigger settings.
/// </summary>
public interface IServiceInfrastructure : IInfrastructure
{
    /// <summary>
    /// Never null in ServiceInfrastructure; missing or unreadable JSON gives an empty model.
    /// </summary>
    M2mLocationTriggerModel LocationTrigger { get; }

    Task SaveLocationTriggerAsync(M2mLocationTriggerModel locationTrigger);
}
