/*
 * Holds license state for display. SetLicenseState turns a LicenseType and its remaining days into
 * an icon class and a text style, stores the provider and info text, and sets renewal fields for
 * Free licenses. The derived Is... properties compare LicenseType by order, so the order of the
 * enum's members decides their results. The two events fire only when LicenseHasChanged or
 * RuntimeInfoHasChanged is called; SetLicenseState raises neither.
 */
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Resources;
using System;

namespace Jalvorio.Net.Service.Model
{
    public class LicenseInformation
        : ILicenseInformation
    {
        /// <summary>
        /// Until SetLicenseState runs, the display shows a green check and LicenseType keeps its
        /// default zero value.
        /// </summary>
        public LicenseInformation()
        {
            Info                        = "";
            LicenseInfoSymbol           = "fas fa-check-circle";
            LicenseInfoStyle            = "text-success";
            // Taken once at construction; the property has no setter.
            ComputerId                  = Environment.MachineName;
            ActivationKey = ComputerKey = string.Empty;
            BetaRemainingDays           = 0;
            FreeRegistrationExpiryDate  = DateTime.MaxValue;
            RegistrationRenewalText     = string.Empty;
        }

        public string               ActivationKey               { get; set; }
        public int                  BetaRemainingDays           { get; set; }
        public DateTime             FreeRegistrationExpiryDate  { get; set; }
        public bool                 IsFreeRegistrationRequired  { get; set; }
        public bool                 IsRegistrationRenewalRequired { get; set; }
        public bool                 IsBeta                      { get; set; }
        /// <summary>
        /// Counts Beta and every type ordered after it as licensed.
        /// </summary>
        public bool                 IsLicensed => LicenseType >= LicenseType.Beta;
        public string               ComputerId                  { get; }
        public string               ComputerKey                 { get; set; }
        /// <summary>
        /// True only for a Free license with no pending upgrade or free registration.
        /// </summary>
        public bool                 IsDeviceLicense => LicenseType == LicenseType.Free && !IsLicenseUpgradeRequired && !IsFreeRegistrationRequired;
        public bool                 IsLicenseUpgradeRequired    { get; set; }
        /// <summary>
        /// Types ordered after Free count as permanent, and Dead is added explicitly.
        /// </summary>
        public bool                 IsPermanentLicense => LicenseType > LicenseType.Free || LicenseType == LicenseType.Dead;
        /// <summary>
        /// Covers Beta and every type ordered before it, unless an upgrade or free registration is
        /// pending.
        /// </summary>
        public bool                 IsTrialLicense => LicenseType <= LicenseType.Beta && !IsLicenseUpgradeRequired && !IsFreeRegistrationRequired;
        public string               OrderLinkForUpgrade         { get; set; }
        public string               LicenseInfoStyle            { get; private set; }
        public string               LicenseInfoSymbol           { get; private set; }
        public string               Provider                    { get; private set; }
        public LicenseType          LicenseType                 { get; private set; }
        public double               RemainingDays               { get; private set; }
        public string               Info                        { get; private set; }
        public bool                 IsLiveStream                { get; set; }
        public string               RegistrationRenewalText     { get; set; }

        #region Set license state
        /// <summary>
        /// Any type not listed in the switch leaves the previous symbol and style unchanged.
        /// daysLeft defaults to 0, so Beta and Free called without it show the warning style.
        /// </summary>
        public void SetLicenseState(LicenseType licenseType, string provider, string licenseInfo, double daysLeft = 0)
        {
            switch (licenseType)
            {
                case LicenseType.Unknown:
                case LicenseType.Dead:
                    LicenseInfoSymbol       = "fas fa-times-circle"; 
                    LicenseInfoStyle        = "text-danger";
                    break;
                
                case LicenseType.Demo:
                    LicenseInfoSymbol       = "fas fa-times-circle"; 
                    LicenseInfoStyle        = "text-danger";
                    break;
                
                case LicenseType.Developer:
                    LicenseInfoSymbol       = "fas fa-check-circle"; 
                    LicenseInfoStyle        = "text-secondary";
                    break;
                
                case LicenseType.Beta:
                    // Below 4 days shows a warning: 3.5 gives the triangle, while exactly 4 gives
                    // the green check.
                    if (daysLeft < 4)
                    {
                        LicenseInfoSymbol   = "fas fa-exclamation-triangle"; 
                        LicenseInfoStyle    = "text-warning";
                    }
                    else
                    {
                        LicenseInfoSymbol   = "fas fa-check-circle";
                        LicenseInfoStyle    = "text-success";
                    }
                    break;
                
                case LicenseType.Free:
                    if (daysLeft < 4)
                    {
                        LicenseInfoSymbol   = "fas fa-exclamation-triangle"; 
                        LicenseInfoStyle    = "text-warning";
                    }
                    else
                    {
                        LicenseInfoSymbol   = "fas fa-check-circle";
                        LicenseInfoStyle    = "text-success";
                    }

                    // A registration that is still in the future but expires within 90 days sets
                    // the renewal flag and text with the expiry date. For example, an expiry 30
                    // days away qualifies, because now plus 90 days is later than that date.
                    if (FreeRegistrationExpiryDate > DateTime.Now)
                    {
                        if (DateTime.Now.AddDays(90) > FreeRegistrationExpiryDate)
                        {
                            IsRegistrationRenewalRequired = true;
                            RegistrationRenewalText = string.Format(Translations.RenewRegistration, FreeRegistrationExpiryDate.ToShortDateString());
                            break;
                        }
                    }
                    
                    RegistrationRenewalText = string.Empty;
                    IsRegistrationRenewalRequired = true;
                    break;

                case LicenseType.Viewer:
                    // Viewer warns earlier, below 30 days: 29 gives a warning, 30 gives success.
                    if (daysLeft < 30)
                    {
                        LicenseInfoSymbol   = "fas fa-exclamation-triangle"; 
                        LicenseInfoStyle    = "text-warning";
                    }
                    else
                    {
                        LicenseInfoSymbol   = "fas fa-check-circle";
                        LicenseInfoStyle    = "text-success";
                    }
                    break;
                
                case LicenseType.Full:
                case LicenseType.Serial:
                    LicenseInfoSymbol       = "fas fa-check-circle";
                    LicenseInfoStyle        = "text-success";
                    break;
                
                case LicenseType.Trial:
                    LicenseInfoSymbol       = "fas fa-check-circle";
                    LicenseInfoStyle        = "text-warning";
                    break;
            }

            Provider                        = provider;
            LicenseType                     = licenseType;
            // A period is appended to Provider only when there is info text to follow it.
            if (!string.IsNullOrEmpty(licenseInfo))
                Provider                    += ".";
            Info                            = licenseInfo;
            RemainingDays                   = daysLeft;
            // Recomputed on every call, so any value set through its setter is replaced; only
            // Trial sets it true.
            IsLiveStream                    = LicenseType == LicenseType.Trial; 
        }
        #endregion

        #region License Information Events
        public event EventHandler LicenseTypeHasChanged;
        /// <summary>
        /// Raises LicenseTypeHasChanged for subscribers; with no subscribers, nothing happens.
        /// </summary>
        public void LicenseHasChanged()
        {
            LicenseTypeHasChanged?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler RunTimeInfoChanged;
        /// <summary>
        /// Raises RunTimeInfoChanged in the same way, independently of the license event.
        /// </summary>
        public void RuntimeInfoHasChanged()
        {
            RunTimeInfoChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
