/*
 * Supplies runtime status to the web UI through IJalvorioInfo. The State and SecurityInformation
 * setters map each enum value to a Bootstrap Icons class and a CSS color, so assigning the enum
 * keeps symbol and style in step. The description getters map the same fields to translated text.
 * Initialize attaches the infrastructure's context and instance collections and reads platform
 * details. Until it runs, GetOtherNetmans and GetServiceInfos return empty results.
 * GetServiceInfos turns the currently connected contexts into fresh ServiceModel rows.
 */
using System.Collections.Immutable;
using System.Globalization;
using Jalvorio.Net.Interfaces;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Infrastructure;
using Jalvorio.Net.Interfaces.WebUI;
using Jalvorio.Net.Resources;

namespace Jalvorio.Net.Service.Model;

public class JalvorioInfoModel : IJalvorioInfo
{
    /// <summary>
    /// Backing fields for State and SecurityInformation. Their setters only restyle when the value
    /// differs from the field.
    /// </summary>
    private KeySecurity m_Security;
    private JalvorioState m_State;

    public JalvorioInfoModel(IRuntimeSettings settings, ILicenseConfiguration licenseConfiguration)
    {
        this.Settings = settings;
        this.LicenseConfiguration = licenseConfiguration;
        // Style and symbol are also set explicitly below. The setters skip work when the new value
        // equals the field's current value, which could already be the assigned one.
        this.State = JalvorioState.Disabled;
        this.StateSymbol = "bi bi-check-circle-fill";
        this.StateStyle = CssColors.BaseDark;
        this.SecurityInformation = KeySecurity.NoClientKey;
        this.SecurityStyle = CssColors.WelvalixLightBlue;
        this.SecuritySymbol = "bi bi-info-circle-fill";
        // The chained assignment sets all five strings to empty.
        this.ErrorMessage = this.KernelVersion = this.OperatingSystem = this.RuntimeVersion = this.SupportUrl = string.Empty;
    }

    #region public properties
    public IRuntimeSettings Settings { get; }
    public ILicenseConfiguration LicenseConfiguration { get; }
    public IContextCollection? ContextCollection { get; private set; }
    public string ErrorMessage { get; set; }
    public IJalvorioDataCollection? JalvorioData { get; private set; }
    public string KernelVersion { get; set; }
    public string OperatingSystem { get; set; }
    public string RuntimeVersion { get; set; }

    public JalvorioState State
    {
        get => this.m_State;
        set
        {
            // Reassigning the current state does nothing, so ErrorMessage and style stay as they
            // are. Moving to any state except Error clears ErrorMessage. A message meant to
            // survive should therefore be set after State, or with State set to Error.
            if (this.m_State != value)
            {
                this.m_State = value;
                switch (value)
                {
                    case JalvorioState.Ok:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-check-circle-fill";
                        this.StateStyle = CssColors.Success;
                        break;
                    case JalvorioState.CheckDatabase:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-check-circle-fill";
                        this.StateStyle = CssColors.Warning;
                        break;
                    case JalvorioState.RebuildDatabase:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-check-circle-fill";
                        this.StateStyle = CssColors.Warning;
                        break;
                    case JalvorioState.UpgradeDatabase:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-check-circle-fill";
                        this.StateStyle = CssColors.Warning;
                        break;
                    case JalvorioState.Cleanup:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-check-circle-fill";
                        this.StateStyle = CssColors.Warning;
                        break;
                    case JalvorioState.Warning:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-exclamation-triangle-fill";
                        this.StateStyle = CssColors.Warning;
                        break;
                    // Error is the only listed state that keeps ErrorMessage, so a message set
                    // before or after the switch remains visible.
                    case JalvorioState.Error:
                        this.StateSymbol = "bi bi-x-circle-fill";
                        this.StateStyle = CssColors.Danger;
                        break;
                    case JalvorioState.Disabled:
                        this.ErrorMessage = string.Empty;
                        this.StateSymbol = "bi bi-check-circle-fill";
                        this.StateStyle = CssColors.BaseDark;
                        break;
                    // Values not listed above get a question mark icon in the danger color, and
                    // ErrorMessage is kept.
                    default:
                        this.StateSymbol = "bi bi-question-circle-fill";
                        this.StateStyle = CssColors.Danger;
                        break;
                }
            }
        }
    }

    public string StateDescription
    {
        // Read at call time from the backing field. Values not listed yield an empty string.
        get => this.m_State switch
        {
            JalvorioState.Ok => Translations.JalvorioStateOk,
            JalvorioState.Disabled => Translations.JalvorioStateDisabled,
            JalvorioState.CheckDatabase => Translations.JalvorioStateCheckDatabase,
            JalvorioState.RebuildDatabase => Translations.JalvorioStateRebuildDataBase,
            JalvorioState.UpgradeDatabase => Translations.JalvorioStateUpgradeDataBase,
            JalvorioState.Cleanup => Translations.JalvorioStateCleanup,
            JalvorioState.Warning => Translations.JalvorioStateWarning,
            JalvorioState.Error => Translations.JalvorioStateError,
            _ => string.Empty
        };
    }

    public string StateStyle { get; private set; }

    public string StateSymbol { get; private set; }

    public string SupportUrl { get; set; }

    public string SecurityDescription
    {
        get => this.m_Security switch
        {
            KeySecurity.NoClientKey => Translations.KeySecurityJalvorioPrivateMissing,
            KeySecurity.NoCompanyKey => Translations.KeySecurityM2mPublicMissing,
            KeySecurity.AllValid => Translations.KeySecurityAllValid,
            _ => string.Empty
        };
    }

    public KeySecurity SecurityInformation
    {
        get => this.m_Security;
        set
        {
            if (this.m_Security != value)
            {
                this.m_Security = value;
                // A value outside the three cases updates the field but leaves SecurityStyle and
                // SecuritySymbol as they were.
                switch (value)
                {
                    case KeySecurity.NoClientKey:
                        this.SecurityStyle = CssColors.WelvalixLightBlue;
                        this.SecuritySymbol = "bi bi-info-circle-fill";
                        break;
                    case KeySecurity.NoCompanyKey:
                        this.SecurityStyle = CssColors.WelvalixLightBlue;
                        this.SecuritySymbol = "bi bi-info-circle-fill";
                        break;
                    case KeySecurity.AllValid:
                        this.SecurityStyle = CssColors.Success;
                        this.SecuritySymbol = "bi bi-check-circle-fill";
                        break;
                }
            }
        }
    }

    public string SecurityStyle { get; private set; }

    public string SecuritySymbol { get; private set; }

    /// <summary>
    /// True only when the platform reports Windows. It stays false before Initialize runs.
    /// </summary>
    public bool Supports2Fa { get; private set; }
    #endregion

    #region public methods
    public void Initialize(IInfrastructure infrastructure)
    {
        this.ContextCollection = infrastructure.ContextCollection;
        this.JalvorioData = infrastructure.JalvorioCollection;
        // Resets State to Disabled. If State is already Disabled, the setter changes nothing.
        this.State = JalvorioState.Disabled;
        this.OperatingSystem = infrastructure.Platform.GetFriendlyOsName();
        this.RuntimeVersion = infrastructure.Platform.GetRunTimeInfo();
        this.Supports2Fa = infrastructure.Platform.Platform == PlatformType.Windows;
    }

    /// <summary>
    /// Wraps each entry in a FoundJalvorioModel. ImmutableList.Add returns a new list, so the
    /// result is reassigned on every iteration. The result is empty before Initialize runs or when
    /// the collection is null.
    /// </summary>
    public ImmutableList<IJalvorioData> GetOtherNetmans()
    {
        var collection = ImmutableList<IJalvorioData>.Empty;
        if (this.JalvorioData?.Collection == null) return collection;
        foreach (var data in this.JalvorioData.Collection) collection = collection.Add(new FoundJalvorioModel(data));

        return collection;
    }

    public List<IServiceInfo> GetServiceInfos()
    {
        // Returns an empty list before Initialize has attached a context collection.
        if (this.ContextCollection == null) return [];

        // ToImmutableArray copies the contexts first, so the query works on a fixed snapshot.
        // Disconnected contexts are skipped. Numbers are formatted with the invariant culture, so
        // the text does not depend on the UI language. A context without a socket or remote
        // endpoint shows the translated Internal text instead of an address.
        var retList = this.ContextCollection.ToImmutableArray().Where(c => c.State != ServiceState.Disconnected)
            .Select(c => new ServiceModel
            {
                Di = c.InputQuality.ToString(CultureInfo.InvariantCulture),
                DId = c.DId,
                DLoc = c.DLoc,
                Do = c.OutputQuality.ToString(CultureInfo.InvariantCulture),
                IPAddress = c.Socket?.RemoteEndPoint != null
                    ? ((System.Net.IPEndPoint)c.Socket.RemoteEndPoint).Address.ToString()
                    : Translations.Internal,
                LastId = c.IdOfLastRecordSent.ToString(CultureInfo.InvariantCulture),
                LastLogin = c.TimeOfLastLogin,
                Prio = c.DPrio.ToString(CultureInfo.InvariantCulture),
                ReadyToReceive = c.CanReceive,
                State = c.State,
                Encoding = c.Encoding != null ? c.Encoding.CodePage.ToString(CultureInfo.InvariantCulture) : string.Empty,
                Version = c.Version,
                ErrorCount = c.ErrorCount
            });

        // The Select above is deferred. ToList runs it here and builds new ServiceModel instances
        // on every call.
        return retList.ToList<IServiceInfo>();
    }
    #endregion
}
