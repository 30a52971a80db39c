using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Platform;
using Level = Jalvorio.Net.Interfaces.Enums.Authentication;

namespace Jalvorio.Net.Service.Authentication;

/// <summary>
/// The browser's Basic credentials checked against the machine's accounts, as IRuntimeSettings.AuthenticationLevel
/// requires: no login, any user of the machine, or admins only.
/// </summary>
public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly ISystemPlatform m_Platform;
    private readonly IRuntimeSettings m_Settings;

    public BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
        UrlEncoder encoder, ISystemPlatform platform, IRuntimeSettings settings)
        : base(options, logger, encoder)
    {
        m_Platform = platform;
        m_Settings = settings;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // With authentication off, every request succeeds as a user with an empty name, and the
        // platform is never asked.
        if (m_Settings.AuthenticationLevel == Level.Off)
        {
            return AuthenticateResult.Success(GetTicket(string.Empty));
        }

        // NoResult rather than Fail leaves a missing or non-Basic header to the challenge, which
        // sends the WWW-Authenticate prompt.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != "Basic" || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        // Decoded Base64 is always shorter than its text (4 chars give at most 3 bytes), so the
        // header length is a large enough buffer.
        var decoded = new byte[header.Parameter.Length];
        // Only the first colon splits, so passwords may contain colons: "user:pa:ss" gives "user"
        // and "pa:ss".
        var credentials = Convert.TryFromBase64String(header.Parameter, decoded, out var length)
            ? Encoding.UTF8.GetString(decoded, 0, length).Split(':', 2)
            : [];
        if (credentials.Length != 2)
        {
            return AuthenticateResult.Fail("Invalid Basic credentials");
        }

        var result = await m_Platform.AuthenticateUserAsync(credentials[0], credentials[1], string.Empty, out var token);
        // The token is freed on every path, including failed logins.
        try
        {
            if (result != LoginResult.Success)
            {
                return AuthenticateResult.Fail($"Login of {credentials[0]} failed: {result}");
            }

            // The admin check needs the token, so it must run before the finally block frees it.
            if (m_Settings.AuthenticationLevel == Level.AdminLoginRequired && !m_Platform.IsAdminUser(credentials[0], token))
            {
                return AuthenticateResult.Fail($"{credentials[0]} is no admin");
            }

            return AuthenticateResult.Success(GetTicket(credentials[0]));
        }
        finally
        {
            m_Platform.FreeUserToken(token);
        }
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"Jalvorio.Net\"";
        return base.HandleChallengeAsync(properties);
    }

    private AuthenticationTicket GetTicket(string user)
    {
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], Scheme.Name);
        return new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name);
    }
}
