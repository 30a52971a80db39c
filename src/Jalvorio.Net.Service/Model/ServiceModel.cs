/*
 * Row model for one service connection in the service table. The ReadyToReceive and State setters
 * derive icon classes. Update copies another IServiceInfo into this instance, so an existing row
 * can be refreshed in place.
 */
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.WebUI;

namespace Jalvorio.Net.Service.Model;

public class ServiceModel : IServiceInfo
{
    private bool m_ReadyToReceive;
    /// <summary>
    /// Starts as Disconnected to match the initial StateIcon. Assigning Disconnected to a new
    /// instance leaves the icon unchanged, because the setter only recomputes it on a change.
    /// </summary>
    private ServiceState m_State = ServiceState.Disconnected;
    public string DId { get; set; } = string.Empty;
    public string DLoc { get; set; } = string.Empty;
    public string Di { get; set; } = string.Empty;
    public string Do { get; set; } = string.Empty;
    public string Encoding { get; set; } = string.Empty;
    public int ErrorCount { get; set; }
    public string IPAddress { get; set; } = string.Empty;
    public string LastId { get; set; } = string.Empty;
    public DateTime LastLogin { get; set; }
    /// <summary>
    /// Formats the date and time in the current culture's short date and long time patterns,
    /// separated by " - ".
    /// </summary>
    public string LastLoginAsString => $"{this.LastLogin:d} - {this.LastLogin:T}";
    public string Prio { get; set; } = string.Empty;

    public bool ReadyToReceive
    {
        get => this.m_ReadyToReceive;
        set
        {
            this.m_ReadyToReceive = value;
            // Unlike State, the icon is recomputed on every assignment, not only when the value
            // changes.
            this.ReadyIcon = value ? "bi bi-play-circle" : "bi bi-pause-circle-fill";
        }
    }

    public string ReadyIcon { get; set; } = "bi bi-pause-circle-fill";

    public ServiceState State
    {
        get => this.m_State;
        set
        {
            if (this.m_State != value)
            {
                this.m_State = value;
                this.StateIcon = this.State switch
                {
                    ServiceState.Disconnected => "bi bi-arrow-down-circle-fill",
                    ServiceState.LoggingIn => "bi bi-copy",
                    ServiceState.ConnectionEstablished => "bi bi-check-circle",
                    ServiceState.ShuttingDown => "bi bi-door-closed-fill",
                    _ => "bi bi-question-circle-fill"
                };
            }
        }
    }

    public string StateIcon { get; private set; } = "bi bi-arrow-down-circle-fill";
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// LastLogin is not among the copied fields, so this instance keeps its existing login time and
    /// LastLoginAsString.
    /// </summary>
    public void Update(IServiceInfo updatedInfo)
    {
        this.DId = updatedInfo.DId;
        this.DLoc = updatedInfo.DLoc;
        this.Di = updatedInfo.Di;
        this.Do = updatedInfo.Do;
        this.Encoding = updatedInfo.Encoding;
        this.IPAddress = updatedInfo.IPAddress;
        this.LastId = updatedInfo.LastId;
        this.Prio = updatedInfo.Prio;
        this.ReadyToReceive = updatedInfo.ReadyToReceive;
        this.State = updatedInfo.State;
        this.Version = updatedInfo.Version;
        this.ErrorCount = updatedInfo.ErrorCount;
    }
}
