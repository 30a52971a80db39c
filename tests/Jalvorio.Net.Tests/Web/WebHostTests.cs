using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Xunit;
using static Jalvorio.Net.Tests.Platform.PlatformLinuxTests;

namespace Jalvorio.Net.Tests.Web;

/// <summary>
/// The program's host in-process (as ProgramTests starts it), with a plain and an admin account of this machine
/// (needs root: useradd, /etc/shadow, as CI has).
/// </summary>
public sealed class WebHost : IAsyncLifetime
{
    public const string Password = "S3cret!pw";
    /// <summary>
    /// The random suffix keeps useradd from failing on a name left over from an earlier run or used
    /// by another.
    /// </summary>
    public readonly string User = "jvweb" + Guid.NewGuid().ToString("N")[..6], Admin = "jvadm" + Guid.NewGuid().ToString("N")[..6];
    public IHost Host = null!;
    public string Url = null!;

    public async Task InitializeAsync()
    {
        // This is set before the host is built so that the host uses the temporary folder.
        // DisposeAsync puts the old value back.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_Dir); // user mode: settings and database in XDG_DATA_HOME/jalvorio
        Environment.SetEnvironmentVariable("JALVORIO_BROADCAST_ADDRESS", "127.0.0.1");
        // -f lets groupadd succeed when the group already exists. Only the admin account is added
        // to it.
        Run("groupadd", null, "-f", "sudo");
        Run("useradd", null, "-M", User);
        Run("useradd", null, "-M", "-G", "sudo", Admin);
        // chpasswd reads one "user:password" line per account from standard input.
        Run("chpasswd", $"{User}:{Password}\n{Admin}:{Password}\n");
        // Port 0 lets the system pick a free port. The real address is read back once the host has
        // started.
        Host = Service.Program.CreateHostBuilder(["--userMode", "true", "--urls", "http://127.0.0.1:0"]).Build();
        await Host.StartAsync();
        // The address is only known after StartAsync. The trailing slash lets paths be appended
        // directly.
        Url = Host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        Run("userdel", null, User);
        Run("userdel", null, Admin);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_Xdg);
        Directory.Delete(m_Dir, true);
    }

    private readonly string m_Xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? string.Empty;
    private readonly string m_Dir = Directory.CreateTempSubdirectory("jv-webhost").FullName;
}

/// <summary>
/// Sharing ProgramTests' collection keeps these tests from running in parallel with it, since both
/// start the host and this fixture changes process-wide environment variables.
/// </summary>
[Collection(nameof(Program.ProgramTests))]
public class WebHostTests(WebHost web) : IClassFixture<WebHost>
{
    /// <summary>
    /// Each row gives the status expected for an anonymous caller, a wrong password, the plain user
    /// and the admin.
    /// </summary>
    [Theory]
    [InlineData(Authentication.Off, HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.OK)]
    [InlineData(Authentication.UserLoginRequired, HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized, HttpStatusCode.OK, HttpStatusCode.OK)]
    [InlineData(Authentication.AdminLoginRequired, HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized, HttpStatusCode.Unauthorized, HttpStatusCode.OK)]
    public async Task M2mIsServedPerAuthenticationLevel(Authentication level, HttpStatusCode anonymous, HttpStatusCode wrongPassword,
        HttpStatusCode user, HttpStatusCode admin)
    {
        // The level is changed on the running host, so the requests below depend on it taking
        // effect without a restart.
        web.Host.Services.GetRequiredService<IRuntimeSettings>().AuthenticationLevel = level;

        Assert.Equal(anonymous, await Get(null));
        Assert.Equal(wrongPassword, await Get($"{web.User}:{WebHost.Password}x"));
        Assert.Equal(user, await Get($"{web.User}:{WebHost.Password}"));
        Assert.Equal(admin, await Get($"{web.Admin}:{WebHost.Password}"));
    }

    [Theory]
    [InlineData("UpdateNetmans")]
    [InlineData("UpdateServices")]
    public async Task HubRelaysAClientsUpdateToTheOtherClients(string method)
    {
        await using var sender = new HubConnectionBuilder().WithUrl(web.Url + "jalvorioHub").Build();
        await using var receiver = new HubConnectionBuilder().WithUrl(web.Url + "jalvorioHub").Build();
        var received = new TaskCompletionSource();
        // TrySetResult keeps a repeated call from throwing.
        receiver.On(method, () => received.TrySetResult());
        await sender.StartAsync();
        // Both connections are started before the invoke, so the receiver is already connected
        // when the update is relayed.
        await receiver.StartAsync();

        await sender.InvokeAsync(method);

        // The timeout makes a lost relay fail the test instead of hanging it.
        await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    private async Task<HttpStatusCode> Get(string? credentials)
    {
        using var client = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Get, web.Url + "m2m");
        if (credentials != null)
        {
            // Basic authentication is the base64 of the UTF-8 "user:password".
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        }
        using var response = await client.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.OK)
        {
            Assert.Contains(Resources.Translations.M2mLocation, await response.Content.ReadAsStringAsync()); // the page itself
        }
        return response.StatusCode;
    }
}

// A form or query number is bound with a decimal comma or point; one that does not parse is a model error.
public class DoubleModelBinderTests
{
    /// <summary>
    /// A value that has both a grouping separator and a decimal comma does not parse.
    /// </summary>
    [Theory]
    [InlineData("12,5", 12.5)]
    [InlineData("12.5", 12.5)]
    [InlineData("1.234,5", null)]
    [InlineData("abc", null)]
    public async Task NumberIsBoundOrAModelErrorAdded(string value, double? expected)
    {
        var context = new DefaultModelBindingContext
        {
            ModelMetadata = new EmptyModelMetadataProvider().GetMetadataForType(typeof(double)),
            ModelName = "lat",
            ModelState = new ModelStateDictionary(),
            ValueProvider = new QueryStringValueProvider(BindingSource.Query,
                new QueryCollection(new Dictionary<string, StringValues> { ["lat"] = value }), CultureInfo.InvariantCulture)
        };

        await new Service.Model.DoubleModelBinder().BindModelAsync(context);

        // A failed parse leaves no model and exactly one error. A success leaves no error.
        Assert.Equal((expected, expected == null ? 1 : 0), ((double?)context.Result.Model, context.ModelState.ErrorCount));
    }
}
