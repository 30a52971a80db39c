/*
 * Holds one settable mode, typed by the InternalDataStorage enumeration.
 */
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Configuration;

public interface IDataStorageConfiguration
{
    InternalDataStorage Mode { get; set; }
}
