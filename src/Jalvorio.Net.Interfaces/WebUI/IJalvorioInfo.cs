/*
 * The web UI's view of this instance: version and OS strings, license and security details, state,
 * and the peer and service lists. State and SecurityInformation can be set, while their
 * Description, Style and Symbol strings are read-only values derived from them. Initialize
 * receives the whole IInfrastructure, so it takes the collections and settings from there.
 */
using System.Collections.Immutable;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;

namespace Jalvorio.Net.Interfaces.WebUI;

public interface IJalvorioInfo
{
    IContextCollection ContextCollection { get; }
    string ErrorMessage { get; set; }
    string KernelVersion { get; set; }
    ILicenseConfiguration LicenseConfiguration { get; }
    IJalvorioDataCollection JalvorioData { get; }
    string OperatingSystem { get; set; }
    string RuntimeVersion { get; set; }
    string SecurityDescription { get; }
    KeySecurity SecurityInformation { get; set; }
    string SecurityStyle { get; }
    string SecuritySymbol { get; }
    IRuntimeSettings Settings { get; }
    JalvorioState State { get; set; }
    string StateDescription { get;}
    string StateStyle { get;}
    string StateSymbol { get;}
    bool Supports2Fa { get; }
    string SupportUrl { get; set; }
    void Initialize(IInfrastructure infrastructure);
    /// <summary>
    /// Returns an immutable list, so callers cannot change the result.
    /// </summary>
    ImmutableList<IJalvorioData> GetOtherNetmans();
    List<IServiceInfo> GetServiceInfos();
}
