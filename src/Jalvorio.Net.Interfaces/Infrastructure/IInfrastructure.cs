/*
 * Gathers the program's shared services behind one interface: context and data collections, the
 * domain and transfer factories, license data, network, platform and runtime information, and the
 * runtime settings. The ConfigChanged event lets holders react to configuration changes. The three
 * parameterless OnUpdate methods return nothing, so whatever they trigger happens as a side
 * effect.
 */
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Eventhandler;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.Interfaces.WebUI;

namespace Jalvorio.Net.Interfaces.Infrastructure;

public interface IInfrastructure
{
    event EventHandler<ConfigChangedEventHandler>? ConfigChanged;

    IContextCollection ContextCollection { get; }

    IMilanixDomainFactory DomainFactory { get; }

    ILicenseConfiguration LicenseConfiguration { get; }

    ILicenseInformation LicenseInformation { get; }

    IJalvorioDataCollection JalvorioCollection { get; }

    IJalvorioInfo JalvorioInfo { get; }

    INetworkInfo NetworkInfo { get; }

    ISystemPlatform Platform { get; }

    IRuntimeInfo RuntimeInfo { get; }

    IRuntimeSettings Settings { get; }

    ITransferFactory TransferFactory { get; }

    void OnUpdateNetmans();

    void OnUpdateServices();

    void OnUpdateStatus();
}
