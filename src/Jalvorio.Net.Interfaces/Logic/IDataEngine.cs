using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// The data engine interface.
/// </summary>
public interface IDataEngine
{
    /// <summary>
    /// Gets the milanix adapter.
    /// </summary>
    /// <value>The milanix adapter.</value>
    IMilanixAdapter MilanixAdapter { get; }

    /// <summary>
    /// Gets the database adapter.
    /// </summary>
    /// <value>The database adapter.</value>
    IDatabaseAdapter DatabaseAdapter { get; }

    IInvalidDIdHandler InvalidDIdHandler { get; }

    /// <summary>
    /// Unlike IDataHandler.CanHandle, this returns the handler itself rather than a bool.
    /// </summary>
    IDataHandler CanHandle(IMilanixBase data);

    /// <summary>
    /// Returns IEnumerable, so callers get no count or indexer without enumerating the handlers.
    /// </summary>
    IEnumerable<IDataHandler> GetAllHandlers();

    IDataHandler GetConfigQueryHandler();

    int GetCurrentId();

    IDataHandler GetLoginHandler();

    IDataHandler GetMessageHandler();

    int GetNextId();

    IDataHandler GetReadyHandler();

    IDataHandler GetSendDataHandler();
}
