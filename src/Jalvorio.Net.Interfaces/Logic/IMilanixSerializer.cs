using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// Overload resolution picks by static type. An object implementing both IMilanixBase and
/// IDataTransferObject, passed with a context, needs a cast to choose an overload.
/// </summary>
public interface IMilanixSerializer
{
    /// <summary>
    /// Sends the specified IMilanix data.
    /// </summary>
    /// <param name="data">The IMilanix data.</param>
    void Serialize(IMilanixBase data);

    /// <summary>
    /// Sends the specified IMilanix data.
    /// </summary>
    /// <param name="data">The IMilanix data.</param>
    /// <param name="context">The context.</param>
    void Serialize(IMilanixBase data, IServiceContext context);

    /// <summary>
    /// Sends the data transfer object data.
    /// </summary>
    /// <param name="data">The IMilanix data.</param>
    /// <param name="context">The context.</param>
    void Serialize(IDataTransferObject data, IServiceContext context);

    /// <summary>
    /// Serializes the next blob.
    /// </summary>
    /// <param name="context">The context.</param>
    void SerializeNextBlob(IServiceContext context);
}
