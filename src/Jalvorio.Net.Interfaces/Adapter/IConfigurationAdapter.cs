/*
 * Gathers application configuration behind one contract: read-only directories, database type and
 * a user-mode flag, plus getters returning separate configuration objects for each settings area,
 * with reset and save operations.
 */
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;

namespace Jalvorio.Net.Interfaces.Adapter;

public interface IConfigurationAdapter
{
    string AppDir { get; }

    string LogDir { get; }

    string DatabaseDir { get; }

    DataBaseType DataBaseUsed { get; }

    bool UserMode { get; }

    IAgingConfiguration GetAgingConfiguration();
    IDataStorageConfiguration GetDataStorageConfiguration();
    IDBConfiguration GetDBConfiguration();
    ILicenseConfiguration GetLicenseConfiguration();
    IM2MConfiguration GetM2MConfiguration();
    IRuntimeSettings GetRuntimeConfiguration();
    ITimesyncConfiguration GetTimesyncConfiguration();

    /// <summary>
    /// Only the reset is asynchronous-only; saving offers both blocking and asynchronous forms.
    /// </summary>
    Task ResetAsync();
    void Save();
    Task SaveAsync();
}
