/*
 * A read-only view for the status page. It combines IJalvorioInfo, license information and an
 * IUpdateCheckInfo, and most properties simply forward to one of them. HtmlVersion builds markup
 * from the update-check fields and the beta flag, and Provider adds an expiry date for device
 * licenses. SetUpdateInfo writes the outcome of an update-server response into the shared
 * IUpdateCheckInfo object, so HtmlVersion reflects whichever call ran last.
 */
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Resources;

namespace Jalvorio.Net.Service.Model;

public class JalvorioStateModel
{
    private readonly IJalvorioInfo  m_Info;
    private readonly LicenseInformation m_LicenseInformation;
    private readonly IUpdateCheckInfo m_UpdateCheck;
    private readonly Version m_Version;
    
    public JalvorioStateModel(
        IJalvorioInfo info,
        IUpdateCheckInfo updateCheck,
        LicenseInformation licenseInformation,
        string version)
    {
        this.m_Info = info;
        this.m_UpdateCheck = updateCheck;
        this.m_LicenseInformation = licenseInformation;
        // A string that does not parse falls back to new Version(), which is 0.0. For example,
        // "7.0.1" parses, while "7.0.1-beta" gives 0.0, so any version reported by the server then
        // compares as newer.
        this.m_Version = System.Version.TryParse(version, out var parsed) ? parsed : new Version();
    }
    public int BetaRemainingDays => this.m_LicenseInformation.BetaRemainingDays;

    public string ErrorMessage => this.m_Info.ErrorMessage;

    /// <summary>
    /// Chooses one of four variants: beta or not, and with or without a download URL. With a URL, a
    /// link shows Info and DownloadVersion. Without one, Info appears in parentheses. Beta builds
    /// append the BetaVersion text filled with the remaining days. All values are inserted into the
    /// markup as they are.
    /// </summary>
    public string HtmlVersion
        => this.IsBeta
            ? string.IsNullOrWhiteSpace(this.m_UpdateCheck.DownloadUrl)
                ? $"<span class='{this.m_UpdateCheck.Color}'><i class='{this.m_UpdateCheck.Symbol}'></i> <b>{this.Version} ({this.m_UpdateCheck.Info}) [{string.Format(Translations.BetaVersion, this.BetaRemainingDays)}]</b></span>"
                : $"<span class='{this.m_UpdateCheck.Color}'><i class='{this.m_UpdateCheck.Symbol}'></i> <b>{this.Version}&nbsp;&nbsp;&nbsp;<a href='{this.m_UpdateCheck.DownloadUrl}' target='_blank'><i class='bi bi-save-fill'></i> {this.m_UpdateCheck.Info} {this.m_UpdateCheck.DownloadVersion} </a></b> [{string.Format(Translations.BetaVersion, this.BetaRemainingDays)}]</span>"
            : string.IsNullOrWhiteSpace(this.m_UpdateCheck.DownloadUrl)
                ? $"<span class='{this.m_UpdateCheck.Color}'><i class='{this.m_UpdateCheck.Symbol}'></i> <b>{this.Version} ({this.m_UpdateCheck.Info})</b></span>"
                : $"<span class='{this.m_UpdateCheck.Color}'><i class='{this.m_UpdateCheck.Symbol}'></i> <b>{this.Version}&nbsp;&nbsp;&nbsp;<a href='{this.m_UpdateCheck.DownloadUrl}' target='_blank'><i class='bi bi-save-fill'></i> {this.m_UpdateCheck.Info} {this.m_UpdateCheck.DownloadVersion} </a></b></span>";
    public string Info => this.m_LicenseInformation.Info;

    public bool IsBeta => this.m_LicenseInformation.IsBeta;

    public bool IsRegistrationRenewalRequired => this.m_LicenseInformation.IsRegistrationRenewalRequired;

    public string LicenseInfoStyle => this.m_LicenseInformation.LicenseInfoStyle;

    public string LicenseInfoSymbol => this.m_LicenseInformation.LicenseInfoSymbol;
    
    /// <summary>
    /// Device licenses append the free registration expiry in the current culture's short date
    /// format.
    /// </summary>
    public string Provider
        => this.m_LicenseInformation.IsDeviceLicense 
            ? $"{this.m_LicenseInformation.Provider} [{Translations.RegistrationValidUntil} {this.m_LicenseInformation.FreeRegistrationExpiryDate:d}]" 
            : this.m_LicenseInformation.Provider;

    public string RegistrationRenewalText => this.m_LicenseInformation.RegistrationRenewalText;

    public string SecurityDescription => this.m_Info.SecurityDescription;

    public string SecurityStyle => this.m_Info.SecurityStyle;

    public string SecuritySymbol => this.m_Info.SecuritySymbol;

    public JalvorioState State => this.m_Info.State;

    public string StateDescription => this.m_Info.StateDescription;

    public string StateStyle => this.m_Info.StateStyle;

    public string StateSymbol => this.m_Info.StateSymbol;
    
    public string Version => this.m_Version.ToString();

    public void SetUpdateInfo(UpdateCheckResponse updateInfo)
    {
        // These three fields are reset first, so a download link from an earlier check cannot
        // survive into a later result.
        this.m_UpdateCheck.Color = CssColors.BaseDark;
        this.m_UpdateCheck.DownloadUrl = string.Empty;
        this.m_UpdateCheck.DownloadVersion = this.m_Version.ToString();

        // A null response means the server could not be reached. The method returns before
        // LastUpdateCheck is set, so that timestamp records only checks that got an answer.
        if (updateInfo == null)
        {
            this.m_UpdateCheck.Symbol = "bi bi-question-circle-fill";
            this.m_UpdateCheck.Info = Translations.CantAccessUpdateServer;
            return;
        }
        
        // Unlike the TryParse in the constructor, this constructor throws on an empty or malformed
        // version string.
        var newVersion = new Version(updateInfo.Version);
        if (newVersion > this.m_Version)
        {
            this.m_UpdateCheck.Symbol = "bi bi-exclamation-triangle-fill";
            this.m_UpdateCheck.Info = Translations.UpdateAvailable;
            this.m_UpdateCheck.DownloadUrl = updateInfo.DownloadUrl;
            this.m_UpdateCheck.DownloadVersion = updateInfo.Version;
        }
        else
        {
            this.m_UpdateCheck.Symbol = "bi bi-check-circle-fill";
            this.m_UpdateCheck.Color = CssColors.Success;
            this.m_UpdateCheck.Info = Translations.UpToDate;
        }

        // Stores local time.
        this.m_UpdateCheck.LastUpdateCheck = DateTime.Now;
    }
}
