/*
 * Combines a status snapshot and license details into one read-only object for the web UI. The
 * constructor copies state, security and license display strings from the two sources. It also
 * turns the beta's remaining-day count into an absolute local expiry time.
 */
using System;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.WebUI;

namespace Jalvorio.Net.Service.Model;

public class JalvorioShortState
{
    /// <summary>
    /// Both arguments are dereferenced without checks, so neither may be null.
    /// </summary>
    public JalvorioShortState(IJalvorioInfo info, LicenseInformation licenseInformation)
    {
        State = info.State;
        StateDescription = info.StateDescription;
        StateStyle = info.StateStyle;
        StateSymbol = info.StateSymbol;
        ErrorMessage = info.ErrorMessage;

        Info = licenseInformation.Info;
        LicenseInfoStyle = licenseInformation.LicenseInfoStyle;
        LicenseInfoSymbol = licenseInformation.LicenseInfoSymbol;
        Provider = licenseInformation.Provider;
        RegistrationRenewalText =  licenseInformation.RegistrationRenewalText;
        IsRegistrationRenewalRequired = licenseInformation.IsRegistrationRenewalRequired;

        SecurityInformation = info.SecurityInformation;
        SecurityDescription = info.SecurityDescription;
        SecurityStyle = info.SecurityStyle;
        SecuritySymbol = info.SecuritySymbol;
        IsBeta = licenseInformation.IsBeta;
        // Computed once from the local clock at construction and never updated. For example, 3
        // remaining days at 10:00 gives 10:00 three days later, and a negative count yields a time
        // in the past.
        BetaExpiration = DateTime.Now.AddDays(licenseInformation.BetaRemainingDays);
    }

    public string RegistrationRenewalText { get; }
    public string Provider { get; }
    public string LicenseInfoStyle { get; }
    public string LicenseInfoSymbol { get; }
    public string Info { get; }
    public string ErrorMessage { get; }
    public bool IsRegistrationRenewalRequired { get; }
    public JalvorioState State { get; }
    public string StateDescription { get; }
    public string StateStyle { get; }
    public string StateSymbol { get; }
    public string SecurityDescription { get; }
    /// <summary>
    /// This is the only property with a setter, so it can be replaced after construction while
    /// every other value stays as copied.
    /// </summary>
    public KeySecurity SecurityInformation { get; set; }
    public string SecurityStyle { get; }
    public string SecuritySymbol { get; }
    
    public bool IsBeta { get; }

    public DateTime BetaExpiration { get; }
}
