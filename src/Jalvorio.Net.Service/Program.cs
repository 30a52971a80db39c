using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jalvorio.Net.Interfaces.Platform;
using NLog;

namespace Jalvorio.Net.Service;

/// <summary>
/// The program: the web host with <see cref="Startup"/>, which also starts and stops the service parts (JalvorioCore).
/// Arguments such as --userMode true and --urls http://127.0.0.1:5080 reach Startup's configuration.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        var host = CreateHostBuilder(args).Build();

        // nlog.config writes to the platform's log folder
        LogManager.Configuration!.Variables["LogDir"] = host.Services.GetRequiredService<ISystemPlatform>().LogDir;
        // Must stay after Build, which creates the container the platform comes from. It must also
        // come before Run, which calls Startup.Configure and so starts JalvorioCore.
        host.Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStaticWebAssets().UseStartup<Startup>());
}
