namespace Jalvorio.Net.Interfaces.Enums;

/// <summary>
/// The result of a user login against the platform.
/// </summary>
public enum LoginResult
{
    /// <summary>
    /// Failed is zero, so an unset result counts as a failure.
    /// </summary>
    Failed,
    Success,

    // Synology DSM answered 403: one-time code required or wrong
    TwoFactorFail,

    Fail = Failed,
    LoginFailed = Failed,
    InvalidUserOrPassword = Failed,
    Ok = Success,
    AccessGranted = Success,
    TwoFactorAuthRequired = TwoFactorFail
}
