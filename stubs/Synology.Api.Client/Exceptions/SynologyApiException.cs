// Stand-in for SynologyApiException of the NuGet package Synology.Api.Client (not served here),
// written from its callers in this project (Jalvorio.Net.Platform.Synology SynoUserManager.cs, UserManager.cs).
namespace Synology.Api.Client.Exceptions;

/// <summary>
/// DSM answered {"success":false,"error":{"code":N}} (Auth API codes: 400 wrong account or password, 403 2-step code required, 404 2-step code wrong).
/// </summary>
public class SynologyApiException : Exception
{
    public SynologyApiException(int errorCode)
        : base($"Synology API error {errorCode}")
    {
        ErrorCode = errorCode;
    }

    public int ErrorCode { get; }
}
