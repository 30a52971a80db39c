using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Database;

public interface ITransferFactory
{
    IDataTransferObject GetDataTransferObject();

    IHeaderTransferObject GetHeaderTransferObject();

    IMessageTransferObject GetMessageTransferObject();

    /// <summary>
    /// The context gets its ServiceType here. Later changes go through SetType.
    /// </summary>
    IServiceContext GetServiceContextObject(ServiceType serviceType);

    ISystemTransferObject GetSystemTransferObject();
}
