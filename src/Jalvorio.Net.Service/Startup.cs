/*
 * Configures the ASP.NET Core host for a Blazor Server app with Razor pages, controllers, a
 * SignalR hub and basic authentication, and registers the program's components as services. The
 * runtime calls ConfigureServices first and Configure second. ConfigureServices picks one platform
 * implementation from the running operating system and the "userMode" setting. Configure builds
 * the request pipeline, then sets the licence state and starts the core. The core is stopped when
 * the host begins shutting down.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using System;
using Jalvorio.Net.Interfaces.Platform;
using Jalvorio.Net.Platform;
using Microsoft.Extensions.Localization;
using Jalvorio.Net.Service.Services;
using Jalvorio.Net.Kernel;
using Jalvorio.Net.Service.Authentication;
using Microsoft.AspNetCore.Authentication;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Service.Model;
using Jalvorio.Net.SimpleConfig;
using System.IO;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.TurboDBAdapter;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.MilanixAdapter;
using Jalvorio.Net.ProtocolEngine;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.NetworkInfo;
using Jalvorio.Net.Serializer;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.DomainCollections;
using Jalvorio.Net.Logic;
using Jalvorio.Net.DataHandler;
using Jalvorio.Net.MilanixPortal;
using Jalvorio.Net.Broadcast;
using Jalvorio.Net.Broadcast.Logic;
using Jalvorio.Net.Interfaces.Portal;
using Jalvorio.Net.InputQueue;
using Jalvorio.Net.Service.Interfaces;
using Jalvorio.Net.Service.Infrastructure;
using Jalvorio.Net.Service.SignalR;
using Microsoft.JSInterop;
using MvvmGen.Events;
using Jalvorio.Net.Service.Components;
using Radzen;

namespace Jalvorio.Net.Service;

public class Startup
{
    /// <summary>
    /// The configuration is read later by GetUserMode while ConfigureServices builds the platform
    /// service.
    /// </summary>
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }


    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // The development page shows exception details. Other environments re-execute the request
        // at "/Error" instead.
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }
        else
        {
            app.UseExceptionHandler("/Error");
        }

        app.UseStaticFiles();

        // Routing must come before authentication and authorization so they can see the matched
        // endpoint's metadata. Authentication must come before authorization so a user identity
        // exists before policies are checked.
        app.UseRouting();

        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapRazorComponents<App>().AddInteractiveServerRenderMode();
            endpoints.MapRazorPages();
            // Clients connect to "/jalvorioHub", and any client can send notifications that the
            // hub then relays to all clients.
            endpoints.MapHub<JalvorioHub>("/jalvorioHub");
            endpoints.MapControllers();
        });

        // no licence is read anywhere: its state is unknown (demo mode)
        app.ApplicationServices.GetRequiredService<LicenseInformation>().SetLicenseState(Jalvorio.Net.Interfaces.Enums.LicenseType.Unknown, string.Empty, string.Empty);
        // Resolving JalvorioCore here builds it and its singleton dependencies from the container.
        // Starting it after the pipeline is set up means the hub and the endpoints are already
        // mapped when it runs.
        var core = app.ApplicationServices.GetRequiredService<JalvorioCore>();
        core.Start();
        // Registering Stop on ApplicationStopping makes the core stop when shutdown begins, before
        // the host is disposed.
        app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(core.Stop);
    }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddRazorPages();
        services.AddRazorComponents().AddInteractiveServerComponents();
        services.AddRadzenComponents();
        services.AddAuthorization();
        services.AddSignalR();
        services.AddControllers();
        services.AddMvc().AddViewLocalization();

        services.AddLocalization();

        // The default scheme name must match the name given to AddScheme. Otherwise authentication
        // would resolve no handler.
        services.AddAuthentication("BasicAuthentication")
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);

        // Each branch registers a platform instance built with the user-mode flag, so reading
        // "userMode" also writes it to the console.
        if (OperatingSystem.IsWindows())
        {
            Console.WriteLine("Windows");
            services.AddSingleton<ISystemPlatform>(new PlatformWindows(GetUserMode()));
        }
        else if (OperatingSystem.IsLinux())
        {
            // A Linux host counts as Synology DSM only if the /usr/syno directory exists.
            if (IsDsm())
            {
                Console.WriteLine("Synology DSM");
                services.AddSingleton<ISystemPlatform>(new PlatformSynology(GetUserMode()));
            }
            else
            {
                Console.WriteLine("Linux");
                services.AddSingleton<ISystemPlatform>(new PlatformLinux(GetUserMode()));
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            Console.WriteLine("macOS");
            services.AddSingleton<ISystemPlatform>(new PlatformMac(GetUserMode()));
        }
        else
        {
            Console.WriteLine("Unsupported platform?");
            // FailFast ends the process at once, with no exception handlers or finalizers. The app
            // does not start without a platform.
            Environment.FailFast("No supported platform!");
        }
        
        services.AddSingleton<IConfigurationAdapter, SimpleConfiguration>();
        // The factory runs on first resolution, so the settings come from the configuration
        // adapter singleton the first time they are needed, not at registration.
        services.AddSingleton<IRuntimeSettings>(sp => sp.GetRequiredService<IConfigurationAdapter>().GetRuntimeConfiguration());
        services.AddSingleton<ILicenseConfiguration>(sp => sp.GetRequiredService<IConfigurationAdapter>().GetLicenseConfiguration());
        services.AddSingleton<ITransferFactory, TransferFactory>();
        services.AddSingleton<IMilanixAdapter, MilanixAdapter.MilanixAdapter>();
        services.AddSingleton<IProtocolEngineFactory, ProtocolEngineFactory>();
        services.AddSingleton<IMilanixDomainFactory, MilanixDomainFactory>();
        services.AddSingleton<INetworkInfo, NetworkInfo.NetworkInfo>();
        services.AddSingleton<IMilanixSerializer, Serializer.Serializer>();
        services.AddSingleton<IJalvorioDataCollection, JalvorioDataCollection>();
        services.AddSingleton<IContextCollection, ServiceContextCollection>();

        // Service infrastructure
        services.AddSingleton<IJalvorioInfo, JalvorioInfoModel>();
        services.AddSingleton<IMilanixAdapter, MilanixAdapter.MilanixAdapter>();
        services.AddSingleton<IJalvorioDataCollection, JalvorioDataCollection>();
        services.AddSingleton<IProtocolEngineFactory, ProtocolEngineFactory>();
        services.AddSingleton<LicenseInformation>();
        // Forwarding the interface to the concrete registration gives one shared instance.
        // Configure can then call SetLicenseState on the same object that other services read
        // through ILicenseInformation.
        services.AddSingleton<ILicenseInformation>(sp => sp.GetRequiredService<LicenseInformation>());
        services.AddSingleton<IRuntimeInfo, RunTimeInfo>();
        // IInvalidDIdHandler resolves to the same object as IRuntimeInfo, so whatever implements
        // IRuntimeInfo must also implement IInvalidDIdHandler. Otherwise the cast fails at
        // resolution.
        services.AddSingleton<IInvalidDIdHandler>(sp => sp.GetRequiredService<IRuntimeInfo>());
        services.AddSingleton<IServiceInfrastructure, ServiceInfrastructure>();
        services.AddSingleton<IInfrastructure>(sp => sp.GetRequiredService<IServiceInfrastructure>());
        services.AddSingleton<IInputQueue<IMilanixBase>, InputQueue<IMilanixBase>>();
        services.AddSingleton<IReadyQueue<IMilanixBase>, InputQueue<IMilanixBase>>();
        services.AddSingleton<IDatabaseAdapter, TurboDBAdapter.TurboDBAdapter>();
        services.AddSingleton<IBroadcastAdapter, BroadcastSender>();
        services.AddSingleton<IDataEngine, DataEngine>();
        services.AddSingleton<IMilanixLogic, MilanixLogic>();
        services.AddSingleton<IBroadcastLogic, BroadcastLogic>();
        services.AddSingleton<IMilanixPortal, MilanixPortal.MilanixPortal>();


        services.AddSingleton<IServiceInfrastructure, ServiceInfrastructure>();
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddSingleton<CommonLocalizationService>();
        services.AddSingleton<IEventAggregator, EventAggregator>();
        services.AddSingleton<UtilisationMonitor>();
        services.AddSingleton<IUtilisationMonitor>(sp => sp.GetRequiredService<UtilisationMonitor>());
        // The hosted service is the same singleton instance that IUtilisationMonitor and
        // UtilisationMonitor resolve to. The state it builds while running is therefore what
        // consumers read.
        services.AddHostedService(sp => sp.GetRequiredService<UtilisationMonitor>());
        // Scoped means one instance per scope, which in interactive server rendering is one per
        // circuit.
        services.AddScoped<IGeolocationService, GeolocationService>();
        
        
        services.AddSingleton<JalvorioCore>();
    }

    private bool IsDsm()
    {
        return Directory.Exists("/usr/syno");
    }
    
    private bool GetUserMode()
    {
        // GetValue returns false when the key is missing, so user mode is off unless configuration
        // sets it.
        var userMode = Configuration.GetValue<bool>("userMode");
        Console.WriteLine("UserMode=" + userMode);
        return userMode;
    }
}
