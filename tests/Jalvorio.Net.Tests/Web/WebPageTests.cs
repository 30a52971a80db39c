using AngleSharp.Dom;
using Bunit;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.DomainCollections;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.InputQueue;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Platform;
using Jalvorio.Net.Resources;
using Jalvorio.Net.Service.Components.Controls;
using Jalvorio.Net.Service.Components.Pages;
using Jalvorio.Net.Service.Infrastructure;
using Jalvorio.Net.Service.Interfaces;
using Jalvorio.Net.Service.Model;
using Jalvorio.Net.Service.Services;
using Jalvorio.Net.SimpleConfig;
using Jalvorio.Net.Tests.Portal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using MvvmGen.Events;
using Radzen;
using Xunit;

namespace Jalvorio.Net.Tests.Web;

/// <summary>
/// The pages with their components (bUnit), on settings in a temporary folder.
/// </summary>
[Collection(nameof(Program.ProgramTests))]
public class WebPageTests : IDisposable
{
    public WebPageTests()
    {
        // The platform is rooted in the temporary folder, so every settings write lands there.
        m_Platform = PortalFixture.PlatformIn(m_Dir);
        m_Configuration = new SimpleConfiguration(m_Platform);
        m_Infrastructure = new ServiceInfrastructure(m_Configuration, m_Events, m_Contexts, new MilanixDomainFactory(), null!,
            m_License, m_Instances, null!, null!, m_Platform, null!, m_Configuration.GetRuntimeConfiguration(), new TransferFactory());
        m_Info = new JalvorioInfoModel(m_Configuration.GetRuntimeConfiguration(), m_Configuration.GetLicenseConfiguration());
        // The info model is initialized before it is registered, so pages get it ready.
        m_Info.Initialize(m_Infrastructure);

        // In loose mode, JS calls that were not set up return defaults instead of throwing, so
        // Radzen's calls need no setup.
        m_Context.JSInterop.Mode = JSRuntimeMode.Loose;
        m_Context.Services.AddRadzenComponents();
        m_Context.Services.AddSingleton<IConfigurationAdapter>(m_Configuration);
        m_Context.Services.AddSingleton(m_Configuration.GetRuntimeConfiguration());
        m_Context.Services.AddSingleton<IServiceInfrastructure>(m_Infrastructure);
        m_Context.Services.AddSingleton<IJalvorioInfo>(m_Info);
        m_Context.Services.AddSingleton(m_License);
        m_Context.Services.AddSingleton<IEventAggregator>(m_Events);
        m_Context.Services.AddSingleton<IUtilisationMonitor>(new UtilisationMonitor(new InputQueue<IMilanixBase>(), m_Events, NullLogger<UtilisationMonitor>.Instance));
        m_Context.Services.AddSingleton<CommonLocalizationService>();
        m_Context.Services.AddScoped<IGeolocationService, GeolocationService>();
    }

    [Fact]
    public void StatusShowsTheStateHeaderAndTheConnectedServicesAsTheyLogIn()
    {
        var ours = new MilanixDomainFactory().GetJalvorioInternalData(string.Empty, null, "host", true);
        ours.Version = "dev"; // not numeric: the header shows 0.0
        m_Instances.Add(ours);
        m_Info.State = JalvorioState.Ok;
        m_License.IsRegistrationRenewalRequired = true;
        m_License.RegistrationRenewalText = "Renew the registration";
        // The service is added before the first render, so the first grid already shows it.
        m_Contexts.Add(Service("ACME0TOOL1"));

        m_Context.ComponentFactories.AddStub<StatusUtilisation>(); // Radzen's chart needs a browser
        var cut = m_Context.Render<Status>();

        Assert.Contains(Translations.JalvorioStateOk, cut.Markup);
        Assert.Contains(Translations.KeySecurityJalvorioPrivateMissing, cut.Markup);
        Assert.Contains("Renew the registration", cut.Markup);
        Assert.Equal("0.0 ()", Assert.Single(cut.FindAll(".version span")).TextContent.Trim());
        Assert.Contains("ACME0TOOL1", cut.Find(".rz-data-grid").TextContent);

        m_Contexts.Add(Service("SKIP0TEST1"));
        // Adding to the collection alone is not what the test relies on. The update event follows
        // it, as on a login.
        m_Infrastructure.OnUpdateServices(); // as a login does
        // The page re-renders asynchronously, so the assertion is retried until it holds.
        cut.WaitForAssertion(() => Assert.Contains("SKIP0TEST1", cut.Find(".rz-data-grid").TextContent));
    }

    [Fact]
    public async Task SettingsSaveWritesTheChangedAgingIntoTheSettingsFileAndDefaultsRestoreIt()
    {
        var cut = m_Context.Render<Settings>();

        Input(cut, Translations.ConfigServicesTitle).Change("45");
        // A fresh SimpleConfiguration rereads the file, which proves the value was written and not
        // only held in memory.
        await Button(cut, Translations.ConfigSaveButton).ClickAsync(new());
        Assert.Equal(TimeSpan.FromDays(45), new SimpleConfiguration(m_Platform).GetRuntimeConfiguration().ServiceAging);

        await Button(cut, Translations.ConfigDefaultButton).ClickAsync(new());
        // 60 days is what the defaults restore.
        Assert.Equal(TimeSpan.FromDays(60), new SimpleConfiguration(m_Platform).GetRuntimeConfiguration().ServiceAging);
        // The input field shows the restored value too.
        Assert.Equal("60", Input(cut, Translations.ConfigServicesTitle).GetAttribute("value"));
    }

    [Fact]
    public async Task M2mSaveStoresTheTriggersAndTheLocationWithTheBrowserPositionOrShowsTheLocateError()
    {
        var cut = m_Context.Render<M2m>();
        // The tooltip script is invoked on the first render.
        m_Context.JSInterop.VerifyInvoke("addTooltips");
        Assert.Equal([Translations.TriggerNameBrake, Translations.TriggerNameGas, Translations.TriggerNameLift, Translations.TriggerNameObd,
            Translations.TriggerNameParticle, Translations.TriggerNameSmoke, Translations.TriggerNameSuspension],
            cut.FindComponent<M2mTrigger>().FindAll("label").Select(l => l.TextContent));
        Input(cut, Translations.TriggerNameObd).Change("12");

        Input(cut, Translations.LocCity).Change("Munich");
        // The module is set up before the click, so the invoke of getCurrentPosition can be
        // verified.
        var geolocation = m_Context.JSInterop.SetupModule("./_content/Blazor.Geolocation/geolocation.js");
        cut.Find("button.rz-variant-text").Click(); // locate: the browser is asked through the geolocation module
        geolocation.VerifyInvoke("getCurrentPosition");
        var location = cut.FindComponent<M2mLocation>();
        // Code 1 is PERMISSION_DENIED in the W3C Geolocation API. The callbacks run through
        // InvokeAsync on the renderer's dispatcher.
        await location.InvokeAsync(() => location.Instance.OnErrorRequestingCoordinates(new GeolocationPositionError { Code = 1 }));
        Assert.Equal(Translations.PermissionDenied, cut.Find("span.rz-color-danger").TextContent);
        // The position that follows the error is the one that gets saved.
        await location.InvokeAsync(() => location.Instance.OnCoordinatesPermitted(
            new GeolocationPosition { Coords = { Latitude = 48.1374, Longitude = 11.5755 } }));
        await Button(cut, Translations.ConfigSaveButton).ClickAsync(new());

        var saved = M2mLocationTriggerModel.FromJson(new SimpleConfiguration(m_Platform).GetRuntimeConfiguration().LocationTrigger);
        Assert.Equal(("Munich", 48.1374, 11.5755), (saved.Location.City, saved.Location.Wpt.Lat, saved.Location.Wpt.Lon));
        // The in-memory trigger of the infrastructure is updated along with the file.
        Assert.Equal(saved.Location.City, m_Infrastructure.LocationTrigger.Location.City);
        // All seven triggers are saved. The one labelled OBD is stored under the name "obd", with
        // the 12 entered above.
        Assert.Equal((7, 12), (saved.Triggers.Count, saved.Triggers.Single(t => t.Name == "obd").Cycles));
    }

    public void Dispose()
    {
        m_Context.Dispose();
        // The bUnit context is disposed before the folder it may write into is deleted.
        Directory.Delete(m_Dir, true);
    }

    private static IServiceContext Service(string dId)
    {
        var context = new TransferFactory().GetServiceContextObject(ServiceType.ExternalService);
        (context.DId, context.DLoc, context.State) = (dId, "WORKSHOP01", ServiceState.Online);
        return context;
    }

    /// <summary>
    /// An enclosing row can match as well. In document order the innermost match comes last.
    /// </summary>
    private static IElement Input<T>(IRenderedComponent<T> cut, string label) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll(".row").Last(r => r.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input")!;

    /// <summary>
    /// Contains is used because a button's text can include icon text or whitespace around the
    /// label.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text));

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string m_Dir = Directory.CreateTempSubdirectory("jv-web").FullName;
    private readonly BunitContext m_Context = new();
    private readonly EventAggregator m_Events = new();
    private readonly ServiceContextCollection m_Contexts = new();
    private readonly JalvorioDataCollection m_Instances = new();
    private readonly LicenseInformation m_License = new();
    private readonly PlatformLinux m_Platform;
    private readonly SimpleConfiguration m_Configuration;
    private readonly ServiceInfrastructure m_Infrastructure;
    private readonly JalvorioInfoModel m_Info;
}
