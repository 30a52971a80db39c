// Stand-in for SynologyClient of the NuGet package Synology.Api.Client (not served here), written from its callers
// in this project (Jalvorio.Net.Platform.Synology SynoUserManager.cs, UserManager.cs): only the DSM login.
using System.Text.Json;
using Synology.Api.Client.Exceptions;

namespace Synology.Api.Client;

public class SynologyClient
{
    public SynologyClient(string baseUrl)
    {
        m_BaseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Logs into DSM through SYNO.API.Auth and returns the session id.
    /// Throws <see cref="SynologyApiException"/> with DSM's error code when DSM refuses (403: 2-step code required or wrong).
    /// </summary>
    public async Task<string> LoginAsync(string username, string password, string otpCode)
    {
        var fields = new Dictionary<string, string>
        {
            ["api"] = "SYNO.API.Auth",
            ["version"] = "6",
            ["method"] = "login",
            ["account"] = username,
            ["passwd"] = password,
            ["format"] = "sid",
        };
        if (!string.IsNullOrEmpty(otpCode))
        {
            fields["otp_code"] = otpCode;
        }

        // POST, so that the password stays out of URLs and access logs
        using var response = await s_Http.PostAsync(m_BaseUrl + "/webapi/entry.cgi", new FormUrlEncodedContent(fields));
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        if (!root.GetProperty("success").GetBoolean())
        {
            throw new SynologyApiException(root.GetProperty("error").GetProperty("code").GetInt32());
        }

        return root.GetProperty("data").GetProperty("sid").GetString() ?? string.Empty;
    }

    private static readonly HttpClient s_Http = new();

    private readonly string m_BaseUrl;
}
