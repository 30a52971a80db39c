using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Eventhandler;

namespace Jalvorio.Net.Interfaces.Logic;

/// <summary>
/// The broadcast logic. This includes all functions to send, receive a broadcast.
/// It also handles the needed actions to keep all networks alive.
/// </summary>
public interface IBroadcastLogic
{
    /// <summary>
    /// Occurs when [milanix changed].
    /// </summary>
    event EventHandler NetmansChanged;

    /// <summary>
    /// Occurs when [state changed].
    /// </summary>
    event EventHandler StateChanged;

    /// <summary>
    /// Occurs when [conflict changed]. Uses plain EventHandler, so subscribers receive no conflict
    /// data in the event arguments.
    /// </summary>
    event EventHandler ConflictChanged;

    /// <summary>
    /// Gets a value indicating whether this instance is passive.
    /// </summary>
    bool BePassive { get; }

    /// <summary>
    /// Read-only through this interface; only the implementation can change it.
    /// </summary>
    bool ConflictDetected { get; }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="BroadcastLogic"/> is enabled.
    /// </summary>
    bool Enabled { get; set; }

    /// <summary>
    /// Datas the received.
    /// </summary>
    void DataReceived(object sender, ReceiveEventArgs e);

}
