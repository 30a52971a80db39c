using System.Collections.Immutable;
using Jalvorio.Net.Interfaces.Domain;

namespace Jalvorio.Net.Interfaces.Collections;

/// <summary>
/// The instances of Jalvorio.Net found on the LAN.
/// </summary>
public interface IJalvorioDataCollection
{
    /// <summary>
    /// An immutable snapshot. A list taken earlier does not change on later Add or Remove.
    /// </summary>
    ImmutableList<IJalvorioInternalData> Collection { get; }

    int Count { get; }

    void Add(IJalvorioInternalData jalvorio);

    /// <summary>
    /// Both lookups return null when no instance matches.
    /// </summary>
    IJalvorioInternalData? FindJalvorioByAddress(string ipAddress);

    IJalvorioInternalData? FindJalvorioByGuid(string guid);

    void Remove(IJalvorioInternalData jalvorio);
}
