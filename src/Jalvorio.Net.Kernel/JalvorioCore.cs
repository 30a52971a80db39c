using System;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Portal;
using NLog;

namespace Jalvorio.Net.Kernel;

/// <summary>
/// Starts the parts of the service when the host starts and stops them when it stops.
/// Resolving it prepares and opens the database (DataEngine, through the logic).
/// </summary>
public class JalvorioCore
{
    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();

    private readonly IBroadcastAdapter m_BroadcastAdapter;
    private readonly IConfigurationAdapter m_Configuration;
    private readonly IInfrastructure m_Infrastructure;
    private readonly IMilanixLogic m_Logic;
    private readonly IMilanixPortal m_Portal;

    /// <summary>
    /// Only stores the parts; nothing is enabled before Start.
    /// </summary>
    public JalvorioCore(IConfigurationAdapter configuration, IInfrastructure infrastructure,
        IBroadcastAdapter broadcastAdapter, IMilanixLogic logic, IMilanixPortal portal)
    {
        m_Configuration = configuration;
        m_Infrastructure = infrastructure;
        m_BroadcastAdapter = broadcastAdapter;
        m_Logic = logic;
        m_Portal = portal;
    }

    /// <summary>
    /// Order: own instance and saved contexts first, events before enabling so no early change goes
    /// unseen, and the portal last, once the logic worker that takes its telegrams runs.
    /// </summary>
    public void Start()
    {
        // the settings were loaded by the configuration adapter
        s_Logger.Info($"Starting, settings in {m_Configuration.AppDir}, role {m_Infrastructure.Settings.Role}");
        m_Infrastructure.JalvorioInfo.Initialize(m_Infrastructure);

        // our own instance is the first entry of the instance list
        var ours = m_Infrastructure.DomainFactory.GetJalvorioInternalData(string.Empty, null, Environment.MachineName, true);
        ours.Role = m_Infrastructure.Settings.Role;
        ours.Version = typeof(JalvorioCore).Assembly.GetName().Version?.ToString() ?? string.Empty;
        m_Infrastructure.JalvorioCollection.Add(ours);

        // Read before the storage context below, so the storage values set below are applied last.
        m_Logic.DatabaseAdapter.GetDatabaseAdapterFactory().GetContextCollectionAdapter()
            .ReadContextCollection(m_Infrastructure.ContextCollection);
        s_Logger.Info($"{m_Infrastructure.ContextCollection.Count} saved service context(s) read");

        // the internal data storage, when the settings enable it: answers the queries to '*****' DIds, always ready
        if (m_Infrastructure.Settings.DataStorage == InternalDataStorage.Classic)
        {
            // "NETMN*****" is the one DId that RunCleanup never removes. LoggedIn equals Online,
            // so the storage counts as ready at once.
            var storage = m_Infrastructure.TransferFactory.GetServiceContextObject(ServiceType.Internal);
            (storage.DId, storage.DLoc, storage.State, storage.InputQuality, storage.DPrio) = ("NETMN*****", "JALVORIO", ServiceState.LoggedIn, 2, 9);
            m_Infrastructure.ContextCollection.Update(storage);
        }

        m_Logic.BroadcastLogic.NetmansChanged += OnNetmansChanged;
        m_Logic.BroadcastLogic.StateChanged += OnStateChanged;
        m_Infrastructure.NetworkInfo.EnableNotification = true;
        m_BroadcastAdapter.Enabled = true;
        m_Logic.BroadcastLogic.Enabled = true;
        m_Logic.Enabled = true;
        m_Portal.Enabled = true;

        m_Infrastructure.JalvorioInfo.State = JalvorioState.Ok;
        m_Infrastructure.OnUpdateStatus();
        s_Logger.Info("Started: discovery, logic worker and portal enabled");
    }

    /// <summary>
    /// Reverse order of Start: the portal stops first so no new telegrams arrive for a stopped
    /// worker.
    /// </summary>
    public void Stop()
    {
        s_Logger.Info("Stopping");
        m_Portal.Enabled = false;
        m_Logic.Enabled = false;
        m_Logic.BroadcastLogic.Enabled = false;
        m_BroadcastAdapter.Enabled = false;
        m_Infrastructure.NetworkInfo.EnableNotification = false;
        // Unsubscribed so that a later Start does not attach the handlers twice.
        m_Logic.BroadcastLogic.NetmansChanged -= OnNetmansChanged;
        m_Logic.BroadcastLogic.StateChanged -= OnStateChanged;

        // Uses the database adapter, so it must come before CloseDatabase.
        m_Logic.DatabaseAdapter.GetDatabaseAdapterFactory().GetContextCollectionAdapter()
            .SaveContextCollection(m_Infrastructure.ContextCollection);
        s_Logger.Info($"{m_Infrastructure.ContextCollection.Count} service context(s) saved");
        m_Logic.DatabaseAdapter.CloseDatabase();

        m_Infrastructure.JalvorioInfo.State = JalvorioState.Disabled;
        m_Infrastructure.OnUpdateStatus();
        s_Logger.Info("Stopped, database closed");
    }

    private void OnNetmansChanged(object? sender, EventArgs e)
    {
        m_Infrastructure.OnUpdateNetmans();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        m_Infrastructure.OnUpdateStatus();
    }
}
