using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.Interfaces.Adapter;

/// <summary>
/// Sends on a service's connection, either bare, with a telegram, or with a stored data record.
/// </summary>
public interface IMilanixAdapter
{
    void Send(IServiceContext context);

    void Send(IServiceContext context, IMilanixBase data);

    void Send(IServiceContext context, IDataTransferObject dto);
}
