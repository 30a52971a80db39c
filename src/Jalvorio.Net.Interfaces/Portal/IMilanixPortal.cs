using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Portal;

/// <summary>
///Interface for the main Milanix class.
///It serves as the entry point for the general communication process.
/// </summary>
public interface IMilanixPortal
{
    /// <summary>
    /// Gets the Milanix adapter.
    /// </summary>
    /// <value>The Milanix querier.</value>
    IMilanixAdapter Adapter { get; }

    /// <summary>
    /// Gets the contexts.
    /// </summary>
    /// <value>The contexts.</value>
    IContextCollection Contexts { get; }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="Milanix"/> is enabled.
    /// </summary>
    /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
    bool Enabled { get; set; }

    /// <summary>
    /// Takes the context itself rather than an identifier, so the caller must already hold the
    /// IServiceContext instance.
    /// </summary>
    void Disconnect(IServiceContext context);
}
