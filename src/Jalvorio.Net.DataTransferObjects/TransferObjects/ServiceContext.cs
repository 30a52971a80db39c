/*
 * Extends the service record with runtime state for one connection: the socket, receive and send
 * buffers, a queue of outgoing data records, partial-transfer counters, blob transfer state and
 * the protocol engine. The constructor sets every field to a known start value and uses code page
 * 1252 as the text encoding. The socket can hold only one non-null value at a time. ToString
 * formats the key, socket handle, state, readiness and running receive count.
 */
using System.Net.Sockets;
using System.Text;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;

namespace Jalvorio.Net.DataTransferObjects;

internal class ServiceContext : ServiceTransferObject, IServiceContext
{
    private Socket? m_Socket;

    /// <summary>
    /// Code page 1252 is not built into .NET Core. Registering this provider before any instance is
    /// built lets Encoding.GetEncoding(1252) in the constructor succeed.
    /// </summary>
    static ServiceContext()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public ServiceContext(ServiceType type)
        : base()
    {
        SendBlobBuffer = null;
        SendBlobBytesStillToTransmit = 0;
        SendBlobDId = string.Empty;
        SendBlobDLoc = string.Empty;
        PartialBytesReceived = 0;
        PartialBytesSent = 0;
        DisconnectAfterSend = false;
        Encoding = Encoding.GetEncoding(1252);
        InputQuality = 0;
        OutputQuality = 0;
        OldContext = null;
        ProtocolEngine = null;
        ReceiveBlobStream = null;
        ReceiveBuffer = new byte[4096];
        ReceivedBlob = null;
        SendBuffer = null;
        SendQueue = new Queue<IDataTransferObject>();
        m_Socket = null;
        State = ServiceState.Undefined;
        TimeOfLastReady = DateTime.MinValue;
        TotalBytesReceived = 0;
        Type = type;
        ReadyCount = 0;
        RunningReceive = 0;
        // Only Internal contexts start able to receive. Every other type stays not ready until
        // CanReceive is set.
        CanReceive = Type == ServiceType.Internal;
    }

    public ServiceContext()
        : this(ServiceType.Management)
    {
    }

    public bool CanReceive { get; set; }

    public bool DisconnectAfterSend { get; set; }

    public Encoding Encoding { get; set; }

    public int ErrorCount { get; set; }

    /// <summary>
    /// A context counts as a receiver whenever InputQuality is above zero. The constructor sets it
    /// to 0, so a new context is not a receiver.
    /// </summary>
    public bool IsReceiver
    {
        get { return InputQuality > 0; }
    }

    public IServiceContext? OldContext { get; set; }

    public int PartialBytesReceived { get; set; }

    public int PartialBytesSent { get; set; }

    public IProtocolEngine? ProtocolEngine { get; set; }

    public MemoryStream? ReceiveBlobStream { get; set; }

    public byte[] ReceiveBuffer { get; set; }

    public IMilanixData? ReceivedBlob { get; set; }

    public int RunningReceive { get; set; }

    public byte[]? SendBlobBuffer { get; set; }

    public int SendBlobBytesStillToTransmit { get; set; }

    public string SendBlobDId { get; set; }

    public string SendBlobDLoc { get; set; }

    public byte[]? SendBuffer { get; set; }

    public Queue<IDataTransferObject> SendQueue { get; }

    public Socket? Socket
    {
        get { return m_Socket; }
        // Assigning null always succeeds, and so does a first non-null assignment. Replacing one
        // socket with another throws, so the property must be set to null before a new socket is
        // assigned.
        set
        {
            if (m_Socket != null && value != null)
            {
                throw new ArgumentException("Can't change already assigned socket in context " + ToString());
            }
            m_Socket = value;
        }
    }

    public ServiceState State { get; set; }

    public DateTime TimeOfLastReady { get; set; }

    public int TotalBytesReceived { get; set; }

    public ServiceType Type { get; private set; }

    public int ReadyCount { get; set; }

    public void SetType(ServiceType serviceType)
    {
        Type = serviceType;
    }

    public override string ToString()
    {
        try
        {
            string key = Key ?? "<unknown>";
            string result;
            if (Socket == null)
            {
                result = $"\"{key}\" [ null, {State,-8}, {(CanReceive ? "Ready," : "Not ready,"),-10} {RunningReceive:D5}]";
            }
            else
            {
                // In this branch the handle is shown zero-padded to five digits and State is
                // right-aligned, whereas the null branch left-aligns State. If formatting throws,
                // the catch returns the short key with the exception message instead.
                result = $"\"{key}\" [{Socket.Handle:D5}, {State,8}, {(CanReceive ? "Ready," : "Not ready,"),-10} {RunningReceive:D5}]";
            }
            return result;
        }
        catch (Exception ex)
        {
            string key = ShortKey ?? "<unknown>";
            return $"[{key} with exception {ex.Message}]";
        }
    }
}
