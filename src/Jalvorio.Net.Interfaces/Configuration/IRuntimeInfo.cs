using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.Interfaces.Configuration;

/// <summary>
/// Declares no members beyond those of IInvalidDIdHandler.
/// </summary>
public interface IRuntimeInfo : IInvalidDIdHandler
{
}
