using Jalvorio.Net.Service.Model;

namespace Jalvorio.Net.Service.Interfaces;

/// <summary>
/// The samples taken so far, as DataItem, read-only for callers.
/// </summary>
public interface IUtilisationMonitor
{
    IReadOnlyList<DataItem> GetHistory();
}
