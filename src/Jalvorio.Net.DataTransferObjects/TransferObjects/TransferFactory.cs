/*
 * Creates the internal transfer and context types and returns them as interfaces, so callers
 * outside this assembly depend only on those interfaces.
 */
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.DataTransferObjects;

public class TransferFactory : ITransferFactory
{
    public IDataTransferObject GetDataTransferObject()
    {
        return new DataTransferObject();
    }

    public IHeaderTransferObject GetHeaderTransferObject()
    {
        return new HeaderTransferObject();
    }

    /// <summary>
    /// Gives the same result as GetServiceContextObject(ServiceType.Internal), so the new context
    /// starts with CanReceive set to true.
    /// </summary>
    public IServiceContext GetInternalServiceContextObject()
    {
        return new ServiceContext(ServiceType.Internal);
    }

    public IMessageTransferObject GetMessageTransferObject()
    {
        return new MessageTransferObject();
    }

    public ISystemTransferObject GetSystemTransferObject()
    {
        return new SystemTransferObject();
    }

    public IServiceContext GetServiceContextObject(ServiceType serviceType)
    {
        return new ServiceContext(serviceType);
    }
}
