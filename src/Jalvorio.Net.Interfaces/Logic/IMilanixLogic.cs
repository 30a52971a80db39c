using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.Interfaces.Portal;
using Jalvorio.Net.Interfaces.WebUI;

namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// The Milanix logic. This is compositor between all components needed
/// to maintain an Milanix.
/// </summary>
public interface IMilanixLogic
{
    /// <summary>
    /// The broadcast logic. This is the component to handle the network broadcasts,
    /// which will responsible to assign the states: Active, Passive and Limbo.
    /// </summary>
    /// <value>The broadcast logic.</value>
    IBroadcastLogic BroadcastLogic { get; }

    /// <summary>
    /// Gets the settings.
    /// </summary>
    /// <value>The settings.</value>
    IRuntimeSettings Settings { get; }

    /// <summary>
    /// Gets the contexts.
    /// </summary>
    /// <value>The contexts.</value>
    IContextCollection Contexts { get; }

    /// <summary>
    /// Gets the database adapter.
    /// </summary>
    /// <value>The database adapter.</value>
    IDatabaseAdapter DatabaseAdapter { get; }

    /// <summary>
    /// Gets the data engine.
    /// </summary>
    /// <value>The data engine.</value>
    IDataEngine DataEngine { get; }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="IMilanixLogic"/> is enabled.
    /// </summary>
    /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
    bool Enabled { get; set; }

}
