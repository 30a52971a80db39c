/*
 * Exposes one settable string, LocationTriggerData, with no format enforced by the type.
 */
using Jalvorio.Net.Interfaces.Enums;
using System.Net.Sockets;

namespace Jalvorio.Net.Interfaces.Configuration;

public interface IM2MConfiguration
{
    string LocationTriggerData { get; set; }
}
