using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// The data handler which is capable to handle certain data patterns.
/// </summary>
public interface IDataHandler
{
    /// <summary>
    /// Determines whether this instance can handle the specified object.
    /// </summary>
    /// <param name="data">The IMilanix data object.</param>
    /// <returns>True if it can handle the specified object.</returns>
    public bool CanHandle(IMilanixBase data);

    /// <summary>
    /// Handles the specified IMilanix data.
    /// </summary>
    /// <param name="data">The IMilanix data.</param>
    /// <param name="contexts">The broadcast clients.</param>
    public bool Handle(IMilanixBase data, IContextCollection contexts);
}
