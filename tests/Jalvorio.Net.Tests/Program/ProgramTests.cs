using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;
using Jalvorio.Net.Tests.Portal;
using static Jalvorio.Net.Tests.Portal.PortalTests;

namespace Jalvorio.Net.Tests.Program;

/// <summary>The host takes port 23232 (TCP and UDP): its tests run alone, after the parallel ones.</summary>
[CollectionDefinition(nameof(ProgramTests), DisableParallelization = true)]
public class ProgramCollection;

/// <summary>
/// The program as the README starts it (user mode, on 127.0.0.1), in-process from Program and Startup.
/// </summary>
[Collection(nameof(ProgramTests))]
public class ProgramTests
{
    /// <summary>
    /// A full run: log in, send data, see it stored, switch storage on and save, then restart on
    /// the same AppDir and expect both contexts.
    /// </summary>
    [Fact]
    public async Task ClientLogsInAndSendsDataAndItsContextIsReadBackAfterARestart()
    {
        // Each run gets its own AppDir, so no earlier settings or database leak in; the finally
        // block deletes it.
        var dir = Directory.CreateTempSubdirectory("jv-host").FullName;
        // Environment variables are process-wide, so the old value is kept and put back in the
        // finally block.
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir); // user mode: AppDir is XDG_DATA_HOME/jalvorio
        Environment.SetEnvironmentVariable("JALVORIO_BROADCAST_ADDRESS", "127.0.0.1"); // discovery stays on this machine
        try
        {
            using (var host = await StartAsync())
            {
                using (var client = new Client("ACME0TOOL1", "WORKSHOP01"))
                {
                    client.Login();
                    client.Data("M-AB 1234", "Hello world");

                    var data = host.Services.GetRequiredService<IDatabaseAdapter>().GetDatabaseAdapterFactory().GetDataAdapter();
                    // The data is stored some time after the client sends it, so the newest row is
                    // polled for rather than read once.
                    Until(() => data.Read(data.GetMaxId()) is { DId: "ACME0TOOL1", Data: "Hello world" }, 10);
                    // The context key is DId and DLoc joined by a slash.
                    Assert.True(host.Services.GetRequiredService<IContextCollection>().Contains(Key));
                }
                Assert.False(host.Services.GetRequiredService<IContextCollection>().Contains(Storage)); // off by default
                var settings = host.Services.GetRequiredService<IConfigurationAdapter>();
                settings.GetDataStorageConfiguration().Mode = InternalDataStorage.Classic; // ticked and saved: on after a restart
                await settings.SaveAsync();

                // Stopping frees port 23232 before the second host binds it.
                await host.StopAsync();
            }

            // Same XDG_DATA_HOME, so this host reads the database and settings the first one
            // wrote.
            using var again = await StartAsync();
            Assert.True(again.Services.GetRequiredService<IContextCollection>().Contains(Key));
            Assert.True(again.Services.GetRequiredService<IContextCollection>().Contains(Storage));
            await again.StopAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            Directory.Delete(dir, true);
        }
    }

    private const string Key = "ACME0TOOL1/WORKSHOP01";
    private static readonly string Storage = Client.KeyOf("NETMN*****", "JALVORIO");

    private static async Task<IHost> StartAsync()
    {
        // Port 0 lets the system pick a free HTTP port; only the fixed protocol port needs the
        // collection to run alone.
        var host = Service.Program.CreateHostBuilder(["--userMode", "true", "--urls", "http://127.0.0.1:0"]).Build();
        await host.StartAsync();
        return host;
    }
}
