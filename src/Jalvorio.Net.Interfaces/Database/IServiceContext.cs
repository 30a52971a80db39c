using System.Net.Sockets;
using System.Text;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.Interfaces.Database;

/// <summary>
/// The live state of a service's connection.
/// </summary>
public interface IServiceContext : IServiceTransferObject
{
    bool CanReceive { get; set; }

    bool DisconnectAfterSend { get; }

    Encoding Encoding { get; set; }

    int ErrorCount { get; set; }

    bool IsReceiver { get; }

    /// <summary>
    /// OldContext, ProtocolEngine, ReceiveBlobStream, ReceivedBlob, SendBuffer, SendBlobBuffer and
    /// Socket may all be null, so check them before use.
    /// </summary>
    IServiceContext? OldContext { get; set; }

    int PartialBytesReceived { get; set; }

    int PartialBytesSent { get; set; }

    IProtocolEngine? ProtocolEngine { get; set; }

    int ReadyCount { get; set; }

    MemoryStream? ReceiveBlobStream { get; set; }

    /// <summary>
    /// Has no setter, so the buffer stays with the context for its whole life.
    /// </summary>
    byte[] ReceiveBuffer { get; }

    IMilanixData? ReceivedBlob { get; set; }

    int RunningReceive { get; set; }

    byte[]? SendBlobBuffer { get; set; }

    int SendBlobBytesStillToTransmit { get; set; }

    string SendBlobDId { get; set; }

    string SendBlobDLoc { get; set; }

    byte[]? SendBuffer { get; set; }

    /// <summary>
    /// Queue&lt;T&gt; is not thread-safe. Access from more than one thread needs a lock.
    /// </summary>
    Queue<IDataTransferObject> SendQueue { get; }

    Socket? Socket { get; set; }

    ServiceState State { get; set; }

    DateTime TimeOfLastReady { get; set; }

    int TotalBytesReceived { get; set; }

    ServiceType Type { get; }

    /// <summary>
    /// Type has no setter. Use SetType to change it.
    /// </summary>
    void SetType(ServiceType serviceType);
}
