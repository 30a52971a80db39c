using MvvmGen.Events;
using Newtonsoft.Json;
using NLog;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Service.Event;
using Jalvorio.Net.Service.Interfaces;
using Jalvorio.Net.Service.Model;

namespace Jalvorio.Net.Service.Infrastructure;

/// <summary>
/// The parts of the service that the data handlers and the web UI share; tells the web UI of changes.
/// </summary>
public class ServiceInfrastructure : IServiceInfrastructure
{
    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();

    private readonly IConfigurationAdapter m_Configuration;
    private readonly IEventAggregator m_EventAggregator;

    /// <summary>
    /// Only configuration and eventAggregator are used by members of this class. The rest are
    /// passed through as properties for the data handlers and the web UI.
    /// </summary>
    public ServiceInfrastructure(IConfigurationAdapter configuration, IEventAggregator eventAggregator,
        IContextCollection contextCollection, IMilanixDomainFactory domainFactory, ILicenseConfiguration licenseConfiguration,
        ILicenseInformation licenseInformation, IJalvorioDataCollection jalvorioCollection, IJalvorioInfo jalvorioInfo,
        INetworkInfo networkInfo, ISystemPlatform platform, IRuntimeInfo runtimeInfo, IRuntimeSettings settings,
        ITransferFactory transferFactory)
    {
        m_Configuration = configuration;
        m_EventAggregator = eventAggregator;
        ContextCollection = contextCollection;
        DomainFactory = domainFactory;
        LicenseConfiguration = licenseConfiguration;
        LicenseInformation = licenseInformation;
        JalvorioCollection = jalvorioCollection;
        JalvorioInfo = jalvorioInfo;
        NetworkInfo = networkInfo;
        Platform = platform;
        RuntimeInfo = runtimeInfo;
        Settings = settings;
        TransferFactory = transferFactory;
    }

    public event EventHandler<ConfigChangedEventHandler>? ConfigChanged;

    public IContextCollection ContextCollection { get; }
    public IMilanixDomainFactory DomainFactory { get; }
    public ILicenseConfiguration LicenseConfiguration { get; }
    public ILicenseInformation LicenseInformation { get; }
    public IJalvorioDataCollection JalvorioCollection { get; }
    public IJalvorioInfo JalvorioInfo { get; }
    public INetworkInfo NetworkInfo { get; }
    public ISystemPlatform Platform { get; }
    public IRuntimeInfo RuntimeInfo { get; }
    public IRuntimeSettings Settings { get; }
    public ITransferFactory TransferFactory { get; }

    /// <summary>
    /// The saved M2M settings (IRuntimeSettings.LocationTrigger); empty ones when none are saved.
    /// </summary>
    public M2mLocationTriggerModel LocationTrigger
        => string.IsNullOrEmpty(Settings.LocationTrigger)
            ? new M2mLocationTriggerModel()
            : M2mLocationTriggerModel.FromJson(Settings.LocationTrigger) ?? new M2mLocationTriggerModel();

    /// <summary>
    /// Stores the M2M settings as JSON in the settings (served to the location-trigger query) and saves the settings file.
    /// </summary>
    public async Task SaveLocationTriggerAsync(M2mLocationTriggerModel locationTrigger)
    {
        // The JSON replaces the earlier trigger in the M2M configuration. It reaches the settings
        // file only through SaveAsync below.
        m_Configuration.GetM2MConfiguration().LocationTriggerData = JsonConvert.SerializeObject(locationTrigger, Converter.Settings);
        // If saving throws, the log line is skipped and the exception reaches the caller.
        await m_Configuration.SaveAsync();
        s_Logger.Info("M2M location trigger saved");
    }

    public void OnUpdateNetmans()
    {
        // The event carries no data. Subscribers only learn that the list changed and must read it
        // again from the infrastructure.
        m_EventAggregator.Publish(new UpdateNetmansEvent());
    }

    public void OnUpdateServices()
    {
        // A new, empty event is created on each call, as for UpdateNetmansEvent.
        m_EventAggregator.Publish(new UpdateServicesEvent());
    }

    // nothing in the web UI listens for the state yet
    public void OnUpdateStatus()
    {
    }
}
