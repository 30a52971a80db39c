using System.Net.Sockets;
using System.Text;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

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
    [Fact]
    public async Task ClientLogsInAndSendsDataAndItsContextIsReadBackAfterARestart()
    {
        var dir = Directory.CreateTempSubdirectory("jv-host").FullName;
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir); // user mode: AppDir is XDG_DATA_HOME/jalvorio
        Environment.SetEnvironmentVariable("JALVORIO_BROADCAST_ADDRESS", "127.0.0.1"); // discovery stays on this machine
        try
        {
            using (var host = await StartAsync())
            {
                using (var client = new TcpClient("127.0.0.1", 23232))
                {
                    // telegrams as notes domain-protocol.md 5.8: login, then a data record for licence plate M-AB 1234
                    Send(client, 'L', $"C511{"",20}1{"",14}{"test login",-75}{"",5}");
                    Send(client, 'S', $"I3{"",20}{"M-AB 1234",-15}{"",35}0000{"",80}D0011Hello world");

                    var data = host.Services.GetRequiredService<IDatabaseAdapter>().GetDatabaseAdapterFactory().GetDataAdapter();
                    await Until(() => data.Read(data.GetMaxId()) is { DId: "ACME0TOOL1", Data: "Hello world" });
                    Assert.True(host.Services.GetRequiredService<IContextCollection>().Contains(Key));
                }

                await host.StopAsync();
            }

            using var again = await StartAsync();
            Assert.True(again.Services.GetRequiredService<IContextCollection>().Contains(Key));
            await again.StopAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            Directory.Delete(dir, true);
        }
    }

    private const string Key = "ACME0TOOL1/WORKSHOP01";

    private static async Task<IHost> StartAsync()
    {
        var host = Service.Program.CreateHostBuilder(["--userMode", "true", "--urls", "http://127.0.0.1:0"]).Build();
        await host.StartAsync();
        return host;
    }

    private static void Send(TcpClient client, char id, string body) =>
        client.GetStream().Write(Encoding.Latin1.GetBytes($"{id}01.75ACME0TOOL1WORKSHOP01{DateTime.Now:yyyyMMddHHmmss}{body}"));

    private static async Task Until(Func<bool> condition)
    {
        for (var end = DateTime.Now.AddSeconds(10); !condition() && DateTime.Now < end;)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }
}
