using Jalvorio.Net.Interfaces.Database;

namespace Jalvorio.Net.Interfaces.Domain;

/// <summary>
/// A decoded Milanix telegram: the header and the service context it came from.
/// </summary>
public interface IMilanixBase
{
    IServiceContext? Context { get; set; }

    /// <summary>
    /// Header has no setter, so only its fields can change. Context may be null.
    /// </summary>
    IMilanixHeader Header { get; }

    string Key { get; }

    string TraceKey { get; }
}
