/*
 * Runs a TCP server that accepts connections, reads each one through a chain of asynchronous
 * receives, decodes the bytes with a protocol engine per connection, and hands the decoded objects
 * to an input queue or a ready queue. Setting Enabled to true builds the listener and starts
 * accepting. Each accepted socket gets its own service context. The receive loop goes from
 * StartReceive to ReceivedData, then to ReceiveComplete and ReceivedObject, and StartReceive is
 * armed again for the next read. ReceivedObject may move a connection onto another context when a
 * login arrives, and it joins blob pieces into one data object. Closing a context resets its
 * buffers and, while enabled, queues a placeholder logout.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.Interfaces.Portal;
using NLog;

namespace Jalvorio.Net.MilanixPortal;

/// <summary>
/// Owns one listening socket and the receive state of every connection, shared across listener
/// callbacks, socket callbacks and callers of Enabled and Disconnect.
/// </summary>
public class MilanixPortal : IMilanixPortal
{
    /// <summary>
    /// Static, so one guard is shared by every instance; it serializes Enabled changes and all
    /// access to m_AcceptedContexts.
    /// </summary>
    private static readonly Lock s_Guard = new();

    /// <summary>
    /// Only stores its dependencies; the null checks on them run when Enabled is first set to true,
    /// not here.
    /// </summary>
    public MilanixPortal(ITransferFactory transferFactory, IMilanixDomainFactory domainFactory,
        IProtocolEngineFactory engineFactory, ILicenseInformation licenseInformation,
        IInputQueue<IMilanixBase> inputQueue, IReadyQueue<IMilanixBase> readyQueue,
        IMilanixAdapter adapter, IContextCollection contextCollection, INetworkInfo networkInfo,
        IRuntimeSettings settings)
    {
        m_TransferFactory = transferFactory;
        m_DomainFactory = domainFactory;
        Adapter = adapter;
        Contexts = contextCollection;
        m_NetworkInfo = networkInfo;
        m_ProtocolEngineFactory = engineFactory;
        m_LicenseInformation = licenseInformation;
        m_InputQueue = inputQueue;
        m_ReadyQueue = readyQueue;
        m_RuntimeSettings = settings;
        // Starts empty; holds accepted contexts that have not yet been given a key, so
        // DisconnectAll can still reach them.
        m_AcceptedContexts = [];
    }

    public IMilanixAdapter Adapter { get; }
    public IContextCollection Contexts { get; }

    /// <summary>
    /// The getter reads the volatile flag without locking; the setter runs entirely under s_Guard.
    /// </summary>
    public bool Enabled
    {
        get => m_Enabled;
        set
        {
            using (s_Guard.EnterScope())
            {
                // Setting the current value again does nothing, so a second true never builds a
                // second listener and a second false never repeats the teardown.
                if (m_Enabled == value)
                {
                    return;
                }

                s_Logger.Info($"{value}");

                if (value)
                {
                    // Starting to listen for incoming connections
                    if (Contexts == null)
                    {
                        // Each dependency that the accept and receive paths use is checked before
                        // any socket is opened, so a missing one fails here instead of inside a
                        // socket callback.
                        throw new ArgumentNullException(nameof(Contexts));
                    }

                    if (m_ProtocolEngineFactory == null)
                    {
                        throw new ArgumentNullException("m_ProtocolEngineFactory");
                    }

                    if (m_InputQueue == null)
                    {
                        throw new ArgumentNullException("m_InputQueue");
                    }

                    if (m_LicenseInformation == null)
                    {
                        throw new ArgumentNullException("m_LicenseInformation");
                    }

                    if (m_RuntimeSettings == null)
                    {
                        throw new ArgumentNullException("m_RuntimeSettings");
                    }

                    if (m_NetworkInfo == null)
                    {
                        throw new ArgumentNullException("m_NetworkInfo");
                    }

                    // The flag is raised before CreateListener because that method lowers it again
                    // and clears m_Listener if bind or listen fails; StartListening then returns
                    // at once without accepting anything.
                    m_Enabled = true;
                    CreateListener();
                    StartListening();
                    s_Logger.Info("now accepting connections ...");
                }
                else
                {
                    // Stop listening for incoming connections
                    m_Enabled = false;

                    // m_Enabled is already false here, so the accept callback that fails after
                    // this close logs "disabled" instead of rebuilding the listener, and socket
                    // exceptions during teardown are not logged.
                    s_Logger.Info("closing listener...");
                    m_Listener?.Close();
                    m_Listener?.Dispose();
                    m_Listener = null;
                    s_Logger.Info("listener closed, now closing all connected sockets...");

                    // Because Enabled is now false, CloseContext sets each context to Inactive and
                    // queues no placeholder logouts.
                    DisconnectAll();
                }
            }
        }
    }

    /// <summary>
    /// Public way to drop one connection; it goes through CloseContext, so an active context queues
    /// a placeholder logout while the portal is enabled.
    /// </summary>
    public void Disconnect(IServiceContext context)
    {
        s_Logger.Info("Disconnect");
        CloseContext(context);
    }

    /// <summary>
    /// Finds the context for the object's key in Contexts, or requests a new one typed by the
    /// service type taken from the header DId. It adds a protocol engine only if the context has
    /// none, resets both byte counters, copies the header into the context and binds the object to
    /// that context.
    /// </summary>
    private void AllocateNewContext(IMilanixBase asaObject, Encoding oldEncoding)
    {
        IServiceContext newContext = null;

        if (Contexts.Contains(asaObject.Key))
        {
            newContext = Contexts[asaObject.Key];
            s_Logger.Info($"{nameof(AllocateNewContext)}: Using existing context {newContext} for {asaObject.TraceKey}");
        }

        if (newContext == null)
        {
            newContext = m_TransferFactory.GetServiceContextObject(asaObject.Header.DId.GetServiceType());

            s_Logger.Info("AllocateNewContext: Allocated new context for " + asaObject.TraceKey +
                          " with type " + newContext.Type);
        }

        if (newContext.ProtocolEngine == null)
        {
            s_Logger.Info($"{nameof(AllocateNewContext)}: ProtocolEngine set for context {newContext} for {asaObject.TraceKey}");
            newContext.ProtocolEngine = m_ProtocolEngineFactory.GetProtocolEngine(m_DomainFactory, m_RuntimeSettings);
            // The old connection's encoding is carried over only when a fresh engine is attached;
            // a reused context with an engine keeps its own encoding.
            newContext.Encoding = oldEncoding;
        }

        newContext.TotalBytesReceived = 0;
        newContext.PartialBytesReceived = 0;
        // UpdateContext overwrites Encoding again from the engine when the engine has one, so the
        // value carried over above survives only while the engine's Encoding is null.
        UpdateContext(newContext, asaObject);
        asaObject.Context = newContext;
    }

    /// <summary>
    /// Completes a blob. The Data object that opened the blob gets all bytes written to the stream
    /// as its BlobData, and both receive fields are cleared. For example, pieces of 100, 100 and 40
    /// bytes give 240 bytes of BlobData. It returns null if no blob is open.
    /// </summary>
    private static IMilanixBase? AssembledData(IServiceContext context)
    {
        // A blob has been received

        if (context is { ReceivedBlob: not null, ReceiveBlobStream: not null })
        {
            var assembledData = context.ReceivedBlob;
            assembledData.BlobData = context.ReceiveBlobStream.ToArray();
            // Dispose receive-buffers
            context.ReceivedBlob = null;
            context.ReceiveBlobStream.Close();
            context.ReceiveBlobStream = null;

            s_Logger.Debug("{ctx} {nameof}: Data object created with {count} bytes blob data", context,
                nameof(AssembledData), assembledData.BlobData.Length);

            return assembledData;
        }

        return null;
    }

    /// <summary>
    /// Returns true when a blob receive is open and a non-blob object arrives. The partial blob is
    /// dropped only if that object is a Data object of type Blob, which starts a new blob. Any
    /// other object leaves the open blob in place.
    /// </summary>
    private static bool BlobReceiveIsInterrupted(IMilanixBase asaObject, IServiceContext context)
    {
        if (context is { ReceivedBlob: not null, ReceiveBlobStream: not null } && asaObject is not IMilanixBlob)
        {
            s_Logger.Info("{ctx} {nameof}: Expected a blob, but got other data {trace}, header-ID {id}", context,
                nameof(BlobReceiveIsInterrupted), asaObject.TraceKey, asaObject.Header.Id);
            if (asaObject is IMilanixData { DataType: DataType.Blob })
            {
                s_Logger.Warn("{ctx} {nameof}:Blob aborted, start of new blob transmission detected", context,
                    nameof(BlobReceiveIsInterrupted));
                context.ReceivedBlob = null;
                context.ReceiveBlobStream.Close();
                context.ReceiveBlobStream = null;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true for a blob piece that arrives while no blob receive is open; ProcessBlobs then
    /// discards that piece.
    /// </summary>
    private static bool BlobReceiveIsNotActive(IMilanixBase asaObject, IServiceContext context)
    {
        if (asaObject is IMilanixBlob)
        {
            // Got blob, but blob is not in receiving-state
            if (context.ReceivedBlob == null || context.ReceiveBlobStream == null)
            {
                s_Logger.Error("{ctx} {nameof}: Received blob data, but context is in wrong state", context,
                    nameof(BlobReceiveIsNotActive));
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs for a Hello or Login whose header does not match the current context. It finds or
    /// allocates the context for that key, closes a connected socket still held by that context,
    /// and moves the current socket onto it. Receiving then continues on the matching context.
    /// </summary>
    private void CheckContextSwitch(IServiceContext context, IMilanixLogin login)
    {
        s_Logger.Info("{ctx} Context does not match received object {trace}", context, login.TraceKey);
        AllocateNewContext(login, context.Encoding);
        s_Logger.Info($"{context} CheckContextSwitch: changed to new context {login.Context}");

        if (login.Context != null && login.Context.Socket != context.Socket)
        {
            var oldSocket = login.Context?.Socket;
            if (oldSocket is { Connected: true })
            {
                s_Logger.Warn("{ctx} CheckContextSwitch: Context switch, closing old connected socket {handle} now!",
                    login.Context, login.Context.Socket.Handle);
                var socket = login.Context.Socket;
                // The socket field is cleared before Close, so the pending receive callback of the
                // old connection finds Socket null and skips EndReceive.
                login.Context.Socket = null;
                socket.Close();
                Thread.Sleep(32);
            }

            // The original context keeps the same socket reference as well; CloseSocket later
            // clears it from every other context that shares it.
            login.Context.Socket = context.Socket;
            s_Logger.Info("{ctx} ReceivedObject: New Context  is now using an existing socket!", login.Context);
        }
    }

    /// <summary>
    /// Called only when the header DLoc differs from the context's DLoc. A Broadcast header is
    /// accepted silently; any other header only increments ErrorCount, and the object is still
    /// processed.
    /// </summary>
    private void CheckProtocol(IMilanixBase asaObject, IServiceContext context)
    {
        if (asaObject.Header.Id == HeaderId.Broadcast)
        {
            s_Logger.Debug("{ctx} Detected direct addressing to {dloc}", context, asaObject.Header.DLoc);
            return;
        }

        s_Logger.Error("{ctx} **** Protocol error, header DLoc {hdrloc} is different from context DLoc {locctx} ****",
            context, asaObject.Header.DLoc, context.DLoc);
        context.ErrorCount++;
    }

    /// <summary>
    /// Releases a context's socket and every send and receive buffer. An active context stays
    /// NormalLife while the portal is enabled and becomes Inactive once it is disabled. CanReceive
    /// is left true only for Basestation contexts.
    /// </summary>
    private void CloseContext(IServiceContext context)
    {
        s_Logger.Trace($"{context} CloseContext start");

        // Captured before any reset, so it records whether the context was active on entry; it
        // decides both the new state and the placeholder logout below.
        var wasActive = context.State != ServiceState.Inactive;
        if (context.Socket != null)
        {
            CloseSocket(context);
        }

        context.Socket = null;
        context.PartialBytesReceived = 0;
        context.TotalBytesReceived = 0;
        if (context.State != ServiceState.Inactive)
        {
            context.TimeOfLastLogout = DateTime.Now;
            context.CanReceive = context.Type == ServiceType.Basestation;
            context.State = wasActive && Enabled
                ? ServiceState.NormalLife
                : ServiceState.Inactive;
        }

        context.SendBuffer = null;
        context.SendBlobBuffer = null;
        context.ReceiveBlobStream?.Close();
        context.ReceiveBlobStream = null;
        context.ReceivedBlob = null;
        context.SendQueue.Clear();

        // The placeholder logout is queued only for a context that was active while the portal is
        // enabled, so a full shutdown through Enabled sends none.
        if (wasActive && Enabled)
        {
            CreateDummyLogout(context);
        }

        s_Logger.Debug("{ctx} {name} done", context, nameof(CloseContext));
    }

    /// <summary>
    /// Detaches the socket from the context first, so concurrent paths see null. It then shuts down
    /// both directions and disconnects. Failures are logged only while enabled and never stop the
    /// close.
    /// </summary>
    private void CloseSocket(IServiceContext? context)
    {
        string convctx = "<no context>";
        if (context != null)
        {
            convctx = context.ToString();
        }

        if (context is { Socket: not null })
        {
            var localSocket = context.Socket;
            context.Socket = null;

            if (localSocket.Connected)
            {
                try
                {
                    s_Logger.Debug("{context} CloseSocket: [{socket}]", context, localSocket.Handle);
                    localSocket.Shutdown(SocketShutdown.Both);

                    if (localSocket.Connected)
                    {
                        localSocket.Disconnect(false);
                    }

                    s_Logger.Trace("{ctx} {name}: {conv} disconnected", context, nameof(CloseSocket), convctx);
                }
                catch (Exception e)
                {
                    if (m_Enabled)
                    {
                        s_Logger.Info("{ctx} {name}: {conv} Exception during disconnect socket, {ex}", context,
                            nameof(CloseSocket), convctx, e);
                    }
                }
            }

            // A snapshot of Contexts is taken, so the loop is not affected by changes to the
            // collection; any other context that shares this socket after a context switch is
            // detached and made Inactive.
            var clist = Contexts.ToImmutableArray();
            foreach (var otherCtx in clist)
            {
                if (otherCtx != context && otherCtx.Socket == localSocket)
                {
                    otherCtx.Socket = null;

                    otherCtx.CanReceive = otherCtx.Type == ServiceType.Basestation;
                    otherCtx.State = ServiceState.Inactive;
                    otherCtx.SendBuffer = null;
                    otherCtx.SendBlobBuffer = null;

                    s_Logger.Debug("{ctx} {name}: {ctxconv} Socket removed", context, nameof(CloseSocket), otherCtx);
                }
            }

            // Close and Dispose run even if the shutdown above threw, so the handle is always
            // released once the socket was taken from the context.
            try
            {
                localSocket.Close();
                localSocket.Dispose();
                s_Logger.Debug("{ctx} {name}: socket closed and disposed", context, nameof(CloseSocket));
            }
            catch (Exception e)
            {
                if (m_Enabled)
                {
                    s_Logger.Info("{ctx} {name}: {conv} Exception during socket dispose {ex}", context,
                        nameof(CloseSocket), convctx, e);
                }
            }
        }
    }

    /// <summary>
    /// Builds a Logout login object from the context's DId, DLoc and Version, stamps it with the
    /// current time and the marker Info text, and puts it on the input queue. Downstream consumers
    /// then see the connection end as if the client had logged out.
    /// </summary>
    private void CreateDummyLogout(IServiceContext context)
    {
        var loginObject = m_DomainFactory.GetLogin();
        loginObject.Header.DId = context.DId;
        loginObject.Header.DLoc = context.DLoc;
        loginObject.Header.Id = HeaderId.ClientData;
        loginObject.Header.TimeStamp = DateTime.Now;
        loginObject.Header.Version = context.Version;
        loginObject.Action = LoginAction.Logout;
        loginObject.Context = context;
        loginObject.Info = "-!Dummy!-";
        s_Logger.Debug("{ctx} {nameof} {key}", context, nameof(CreateDummyLogout), loginObject.TraceKey);

        m_InputQueue.Enqueue(loginObject);
        s_Logger.Debug("{ctx} {key} added to inputQueue [{cnt}]", context, loginObject.TraceKey, m_InputQueue.Count);
    }

    /// <summary>
    /// Any previous listener is closed first, and a failure there is only logged. The new listener
    /// binds to all IPv4 addresses on MilanixPort and listens with the default backlog.
    /// </summary>
    private void CreateListener()
    {
        if (m_Listener != null)
        {
            try
            {
                m_Listener.Close();
                m_Listener.Dispose();
            }
            catch (Exception e)
            {
                s_Logger.Error($"Close old, {e}");
            }
        }

        var endPoint = new IPEndPoint(IPAddress.Any, MilanixPort);
        m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        try
        {
            m_Listener.Bind(endPoint);
            m_Listener.Listen();
            s_Logger.Info("now listening");
        }
        catch (Exception e)
        {
            // If bind or listen fails, the portal is marked disabled and has no listener;
            // StartListening and the accept path then do nothing until Enabled is set to true
            // again.
            s_Logger.Error($"Create new, {e}");
            if (m_Listener != null)
            {
                m_Enabled = false;
                m_Listener.Close();
                m_Listener = null;
            }

            s_Logger.Error("failed, no listening socket available");
        }
    }

    /// <summary>
    /// Closes every keyed context from a snapshot of Contexts, then, under s_Guard, every accepted
    /// context that has no key yet, and empties that list. An exception on one context is logged
    /// and the loop moves on to the next.
    /// </summary>
    private void DisconnectAll()
    {
        var toDisconnect = Contexts.ToImmutableArray();
        s_Logger.Debug("DisconnectAll: {cntc} contexts and {cnta} accepted sockets", toDisconnect.Length,
            m_AcceptedContexts.Count);

        foreach (var ctx in toDisconnect)
        {
            try
            {
                CloseContext(ctx);
            }
            catch (Exception e)
            {
                s_Logger.Debug("{context} {name}: error {msg} while closing context {uc}", ctx,
                    nameof(DisconnectAll), e.Message, ctx.KeyUc);
            }
        }

        lock (s_Guard)
        {
            foreach (var serviceContext in m_AcceptedContexts)
            {
                try
                {
                    CloseContext(serviceContext);
                }
                catch (Exception e)
                {
                    s_Logger.Debug("{context} {name}: error {msg} while closing context {uc}",
                        serviceContext, nameof(DisconnectAll), e.Message, serviceContext.KeyUc);
                }
            }

            m_AcceptedContexts.Clear();
        }
    }

    /// <summary>
    /// Returns the object that should be queued, or null when the blob logic consumed it. The
    /// checks run in order: interrupted blob, stray piece, start of a new blob, then a piece of the
    /// open blob. For example, a Blob-type Data object returns null, a 100-byte piece returns null,
    /// and the End piece returns the joined Data object.
    /// </summary>
    private static IMilanixBase? ProcessBlobs(IMilanixBase asaObject, IServiceContext context)
    {
        if (BlobReceiveIsInterrupted(asaObject, context))
        {
            // After an interruption, a new Blob-type Data object opens a fresh receive and is
            // consumed; any other object passes through unchanged while the open blob stays in
            // place.
            if (!StartBlobTransmission(asaObject, context))
            {
                // start of transmission not possible
                return asaObject;
            }

            return null;
        }

        if (BlobReceiveIsNotActive(asaObject, context))
        {
            return null;
        }

        if (StartBlobTransmission(asaObject, context))
        {
            return null;
        }

        // What we expect: a sequence of blob data in multiple portions
        var blobObject = asaObject as IMilanixBlob;

        // Only blob pieces reach this point with an open stream, because the checks above consumed
        // or rejected every other blob case; all other objects skip to the plain return.
        if (blobObject != null && context.ReceiveBlobStream != null)
        {
            if (blobObject is { Length: > 0, Data: not null })
            {
                context.ReceiveBlobStream.Write(blobObject.Data, 0, blobObject.Length);
            }

            s_Logger.Trace("{ctx} {name}: Added {cnt} bytes to blob {cntbl}, blob sequence {seq}", context,
                nameof(ProcessBlobs), blobObject.Length, context.ReceiveBlobStream.Length, blobObject.Sequence);
            // We are done: the final blob is summarized in one data object and replaces the blob transmission object
            return blobObject.Sequence == BlobSequence.End ? AssembledData(context) : null;
        }

        // Just return it as usual
        return asaObject;
    }

    /// <summary>
    /// Called when exactly the requested number of bytes has arrived. It folds the partial count
    /// into TotalBytesReceived and lets the engine decode the whole buffer. A result of zero means
    /// a full object was decoded or decoding failed. Any exception closes the context and returns
    /// null, which ends the receive chain.
    /// </summary>
    private IServiceContext? ReceiveComplete(IServiceContext context, int received)
    {
        IServiceContext newContext = context;
        var bytes = 0;
        try
        {
            // For example, with PartialBytesReceived 30 and 20 bytes just received, the total
            // grows by 50 and the partial count goes back to 0.
            context.TotalBytesReceived += context.PartialBytesReceived + received;
            context.PartialBytesReceived = 0;
            bytes = context.TotalBytesReceived;

            // all desired bytes are received, try to convert as much it as possible
            if (context.ProtocolEngine == null)
            {
                s_Logger.Error("{ctx} no protocol engine?", context);
                return null;
            }

            var charsToRead = context.ProtocolEngine.Decode(context.ReceiveBuffer, bytes);
            // Decode returns characters still needed, except in Blob state, where it already
            // counts bytes. For example, 5 characters with CharSize 2 means 10 more bytes.
            var dataToRead = context.ProtocolEngine.State == EngineState.Blob ? charsToRead
                : charsToRead * context.ProtocolEngine.CharSize;
            s_Logger.Trace("{ctx} State {state}, still to read {cnt} bytes", context, context.ProtocolEngine.State,
                dataToRead);

            if (dataToRead == 0)
            {
                s_Logger.Debug("{ctx} < {cnt,4} Bytes [{text}]", context, bytes,
                    context.ReceiveBuffer.DumpString(context.TotalBytesReceived, context.ProtocolEngine.Encoding)!);
                context.ErrorCount += context.ProtocolEngine.ErrorCount;
                if (context.ProtocolEngine.DecodedObject != null)
                {
                    newContext = ReceivedObject(context);
                }
                else
                {
                    s_Logger.Error(
                        "{ctx} {num}/{byt} bytes/total, decode failed with **** Protocol error ****",
                        context, received, bytes);
                    // After a failed decode the engine and the byte count are reset, so the next
                    // receive starts over at the start of the buffer.
                    context.ProtocolEngine.Reset();
                    context.TotalBytesReceived = 0;
                }
            }
            else
            {
                // A nonzero value keeps TotalBytesReceived, so the next receive appends after the
                // bytes already decoded.
                s_Logger.Trace("{ctx} {bytes,4} Bytes, next {dtor,4} Bytes, Encoding {cod} [{text}]",
                    context, bytes, dataToRead, context.ProtocolEngine.Encoding.CodePage,
                    context.ReceiveBuffer.DumpString(context.TotalBytesReceived, context.ProtocolEngine.Encoding)!);
            }
        }
        catch (Exception e)
        {
            ReceiveExceptionHandler(context.Socket, context, e, nameof(ReceiveComplete));
            s_Logger.Error("{ctx} Buffer contained {cnt} bytes, {dump}", context, bytes,
                context.ReceiveBuffer.DumpString(bytes, Encoding.ASCII)!);
            return null;
        }

        return newContext;
    }

    /// <summary>
    /// Sorts a finished receive by its byte count against NumberOfBytesToRead. For example, if 64
    /// bytes are wanted and 40 are already held, 24 more completes the request, 10 more is a
    /// partial read, and 0 is treated as the peer closing. It returns the context the next receive
    /// should use.
    /// </summary>
    private IServiceContext? ReceivedData(IServiceContext context, int received, SocketError error)
    {
        Socket? socket = context.Socket;
        IServiceContext newContext = context;

        // loop to receive sufficient bytes

        if (socket != null && context.ProtocolEngine != null)
        {
            try
            {
                var wanted = context.ProtocolEngine.NumberOfBytesToRead;
                // The receive is never asked for more than the remaining bytes, so reaching
                // exactly the wanted count marks the request as complete.
                if (received + context.PartialBytesReceived == wanted)
                {
                    s_Logger.Trace("{ctx} {rece} finished, in buffer {bufrc}+{part}", context, received,
                        context.TotalBytesReceived, context.PartialBytesReceived);
                    newContext = ReceiveComplete(context, received);
                }
                else if (received > 0)
                {
                    // partial receive, data from one buffer-length was received, fill new buffer
                    s_Logger.Trace("{ctx} {received} bytes of {wanted}, in buffer {bufrc}+{part}", context, received,
                        wanted, context.TotalBytesReceived, context.PartialBytesReceived);
                    newContext = ReceiveIncomplete(context, received);
                }
                else
                {
                    // connection closed or error
                    ReceiveError(context, received, wanted, error);
                }
            }
            catch (Exception e)
            {
                ReceiveExceptionHandler(socket, context, e, nameof(ReceivedData));
            }
        }
        else
        {
            s_Logger.Debug("{ctx} Socket already closed", context);
        }

        return newContext;
    }

    /// <summary>
    /// Takes the decoded object from the engine, binds it to a context and queues it. The first
    /// object fills in an empty DId or DLoc. A Hello or Login with another address can move the
    /// connection onto a different context. Blob pieces are joined before anything is queued.
    /// </summary>
    private IServiceContext? ReceivedObject(IServiceContext context)
    {
        IMilanixBase? receivedObject = context.ProtocolEngine.DecodedObject;

        if (receivedObject == null)
        {
            return null;
        }

        s_Logger.Debug("{ctx} received {obj}", context, receivedObject);

        if (string.IsNullOrEmpty(context.DId) || string.IsNullOrEmpty(context.DLoc))
        {
            UpdateContext(context, receivedObject);
        }

        // The engine and the byte count are reset before any further handling, so the next read
        // starts a new object at buffer offset zero.
        context.ProtocolEngine.Reset();
        context.TotalBytesReceived = 0;
        receivedObject.Context = context;

        // found the receivedObject context ? found is the connection to communicate
        if (context.DId != receivedObject.Header.DId || context.DLoc != receivedObject.Header.DLoc)
        {
            IMilanixLogin? loginObject = receivedObject as IMilanixLogin;
            if (loginObject != null)
            {
                if (loginObject.Action == LoginAction.Hello || loginObject.Action == LoginAction.Login)
                {
                    CheckContextSwitch(context, loginObject);
                }
            }

            if (context.DLoc != receivedObject.Header.DLoc)
            {
                CheckProtocol(receivedObject, context);
            }
        }

        // After CheckContextSwitch this can be a different context from the one passed in; blob
        // handling, queueing and the return value all use it.
        var usingContext = receivedObject.Context!;

        // Blob transmission gives back null, if blob is still in transmission
        IMilanixBase? processedObject = ProcessBlobs(receivedObject, receivedObject.Context!);

        if (processedObject != null)
        {
            // Optimization: Do a direct transfer if we're in blob-send-mode, this bypasses all
            // queueing in the server to have long blobs sent fast
            if (usingContext.SendBuffer == null && usingContext.SendBlobBuffer != null && receivedObject is IMilanixReady)
            {
                usingContext.CanReceive = true;
                usingContext.TimeOfLastReady = DateTime.Now;

                s_Logger.Debug("{ctx} Blob send in progress, {cnt} bytes outstanding, using shortcut mode", usingContext,
                    usingContext.SendBlobBytesStillToTransmit);
                Adapter.Send(usingContext);
            }
            else if (receivedObject is IMilanixReady && m_InputQueue.Count > 2 && usingContext.State != ServiceState.NormalLife)
            {
                // optimization to put ready signal to front of line, then the next thread can handle it fast
                m_ReadyQueue.Enqueue(processedObject);
                s_Logger.Debug("{ctx} {com}, added to readyQueue [{cnt}]", context, processedObject, m_ReadyQueue.Count);
            }
            else
            {
                m_InputQueue.Enqueue(processedObject);
                s_Logger.Debug("{ctx} {com}, added to inputQueue [{cnt}]", context, processedObject, m_InputQueue.Count);
            }
        }

        // The returned context drives the next StartReceive, so after a switch the same socket is
        // read through the new context.
        usingContext.RunningReceive += 1;
        return usingContext;
    }

    /// <summary>
    /// Called when a receive returns no usable bytes. Zero bytes is logged as an orderly close by
    /// the peer and any other count as an error. The context is then removed from the accepted list
    /// and closed, and any exception from this is only logged.
    /// </summary>
    private void ReceiveError(IServiceContext context, int numberOfReceivedBytes, int shouldReceive, SocketError error)
    {
        if (numberOfReceivedBytes == 0)
        {
            s_Logger.Debug("{ctx} {name}: Remote socket closed by client, socket error '{err}'", context, nameof(ReceiveError), error);
        }
        else
        {
            s_Logger.Error("{ctx} {name}: Unexpected receive size, expected {cnnt}, got {cntrc}, Socket error '{err}'", context, nameof(ReceiveError), shouldReceive,
                numberOfReceivedBytes, error);
        }

        try
        {
            lock (s_Guard)
            {
                m_AcceptedContexts.Remove(context);
            }

            CloseContext(context);
        }
        catch (Exception e)
        {
            s_Logger.Error(e);
        }
    }

    /// <summary>
    /// Does nothing once the portal is disabled, so the exceptions raised while tearing down
    /// sockets are dropped silently. Otherwise each exception type is logged at its own level and
    /// the context, if given, is closed. The socket argument is used only for logging.
    /// </summary>
    private void ReceiveExceptionHandler(Socket? socket, IServiceContext? context, Exception exception,
        string methodName)
    {
        if (!m_Enabled)
        {
            return;
        }

        string cstr = "<no context>";
        if (context != null)
        {
            cstr = context.ToString();
        }

        if (exception is SocketException se)
        {
            var socketError = se.SocketErrorCode;
            s_Logger.Debug("{ctx} ReceiveExceptionHandler: SocketException in {name}, Socket error {sec}, connection will get closed", cstr,
                methodName, socketError);
            if (context != null)
            {
                CloseContext(context);
            }
        }
        else if (exception is ObjectDisposedException)
        {
            if (context != null)
            {
                if (context.Socket == null)
                {
                    s_Logger.Info(cstr + " ReceiveExceptionHandler: ObjectDisposedException in " + methodName +
                                  ", Socket already closed");
                }
                else
                {
                    s_Logger.Warn(cstr + " ReceiveExceptionHandler: ObjectDisposedException in " + methodName +
                                  ", Socket not null but already closed?");
                }

                CloseContext(context);
            }
        }
        else if (exception is NullReferenceException)
        {
            if (context != null)
            {
                if (socket == null)
                {
                    s_Logger.Debug(cstr + " ReceiveExceptionHandler: NullReferenceException in " + methodName +
                                   ", Socket already closed");
                }
                else
                {
                    s_Logger.Error("{ctx} ReceiveExceptionHandler: NullReferenceException in {name}, {ex}", cstr,
                        methodName, exception);
                }

                CloseContext(context);
            }
        }
        else
        {
            s_Logger.Error("{ctx} ReceiveExceptionHandler from {name}: {exc}", cstr, methodName, exception);
            if (socket != null)
            {
                s_Logger.Error("{ctx} ReceiveExceptionHandler: Socket handle {shnd}, type {st}, endpoint {ep}, remote endpoint {rep}", cstr,
                    socket.Handle, socket.SocketType, socket.LocalEndPoint, socket.RemoteEndPoint);
            }

            if (context != null)
            {
                CloseContext(context);
            }
        }
    }

    /// <summary>
    /// Adds a short read to PartialBytesReceived. The next StartReceive then asks for the remaining
    /// bytes at offset TotalBytesReceived plus PartialBytesReceived. For example, if 64 bytes are
    /// wanted and 24 arrive, the partial count becomes 24 and 40 bytes remain.
    /// </summary>
    private static IServiceContext? ReceiveIncomplete(IServiceContext context, int numberOfReceivedBytes)
    {
        if (context.ProtocolEngine == null)
        {
            s_Logger.Error("{ctx} ReceiveIncomplete, no protocol engine?", context);
            return null;
        }

        context.PartialBytesReceived += numberOfReceivedBytes;
        var bytesOfRequest = context.ProtocolEngine.NumberOfBytesToRead;
        var remainingBytesOfRequest = bytesOfRequest - context.PartialBytesReceived;
        s_Logger.Debug("{ctx} ReceiveIncomplete: Partial receive {numberOfReceivedBytes} of {recBytesOfReq}, remaining {remainRec}", context,
            numberOfReceivedBytes, bytesOfRequest, remainingBytesOfRequest);
        return context;
    }

    /// <summary>
    /// Handles one accepted socket. It wraps the socket in an unassigned context. Peers that are
    /// not local are refused while unlicensed, unless LiveStream is set. Otherwise it attaches an
    /// engine, tracks the context and starts its receive chain. It then arms the listener for the
    /// next connection.
    /// </summary>
    private void SocketAccepted(Socket socket)
    {
        IServiceContext? serviceContext = m_TransferFactory.GetServiceContextObject(ServiceType.NotAssigned);

        try
        {
            if (m_Listener == null || serviceContext == null)
            {
                s_Logger.Warn("No listener or no context object!");
                return;
            }

            serviceContext.Socket = socket;

            IPAddress? remoteIPAddress = (serviceContext.Socket.RemoteEndPoint as IPEndPoint)?.Address;

            // A peer is allowed if any one of these three holds: a license, a local address, or
            // the LiveStream setting.
            if (!m_LicenseInformation.IsLicensed &&
                !m_NetworkInfo.IsLocalIP(remoteIPAddress) &&
                !m_RuntimeSettings.LiveStream)
            {
                s_Logger.Warn("{ctx} SocketAccepted: Denied connect from {rep} on socket [{hdl} in demo mode]", serviceContext,
                    serviceContext.Socket.RemoteEndPoint, serviceContext.Socket.Handle);
                CloseSocket(serviceContext);
            }
            else
            {
                serviceContext.ProtocolEngine = m_ProtocolEngineFactory.GetProtocolEngine(m_DomainFactory, m_RuntimeSettings);
                serviceContext.TotalBytesReceived = 0;
                serviceContext.PartialBytesReceived = 0;

                s_Logger.Debug("{ctx} SocketAccepted: Connect from {ep} on socket [{hdl}]", serviceContext,
                    serviceContext.Socket.RemoteEndPoint, serviceContext.Socket.Handle);

                lock (s_Guard)
                {
                    // Tracked until a key is known, so DisconnectAll can still close a connection
                    // that has not yet sent a login.
                    m_AcceptedContexts.Add(serviceContext);
                }

                s_Logger.Trace("{ctx} SocketAccepted: StartReceive for {cnt} bytes", serviceContext,
                    serviceContext.ProtocolEngine.NumberOfCharsToRead * serviceContext.ProtocolEngine.CharSize);

                // If the first receives finish synchronously, objects may already be decoded here,
                // so KeyUc can be set by the time the check below runs.
                StartReceive(serviceContext, 1);

                if (!string.IsNullOrEmpty(serviceContext.KeyUc))
                {
                    lock (s_Guard)
                    {
                        m_AcceptedContexts.Remove(serviceContext);
                    }

                    s_Logger.Debug("{ctx} SocketAccepted: Service connected", serviceContext);
                }
            }
        }
        catch (ObjectDisposedException e)
        {
            s_Logger.Error("{ctx} SocketAccepted: ObjectDisposedException, Listener closed: {excp}", serviceContext, e);
            m_Listener?.Close();
            m_Listener = null;
        }
        catch (Exception e)
        {
            s_Logger.Error("{ctx} SocketAccepted: Listener closed with error '{msg}'", serviceContext, e);
            m_Listener?.Close();
            m_Listener = null;
        }

        // BeginAccept accepts one connection at a time, so it is armed again after every accepted
        // socket, refused ones included, and the listener is rebuilt first if the handling above
        // dropped it.
        if (m_Enabled)
        {
            if (m_Listener == null)
            {
                CreateListener();
            }

            try
            {
                if (m_Listener != null)
                {
                    s_Logger.Trace("Start listening for next connection...");
                    StartListening();
                }
            }
            catch (Exception e)
            {
                s_Logger.Error("SocketAccepted: Listener failed with error '{msg}'", e);
            }
        }
    }

    /// <summary>
    /// A Data object of type Blob starts a new blob: it is stored as the target and an empty stream
    /// is opened. It returns true because the object is consumed and not queued.
    /// </summary>
    private static bool StartBlobTransmission(IMilanixBase asaObject, IServiceContext context)
    {
        // Blob transmission starts?, save the informations in the context and start the assembler
        IMilanixData? dataObject = asaObject as IMilanixData;
        if (dataObject is { DataType: DataType.Blob })
        {
            context.ReceivedBlob = dataObject;
            context.ReceiveBlobStream = new MemoryStream();
            s_Logger.Debug("{ctx} {name}: Started a new blob receive", context, nameof(StartBlobTransmission));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Arms one asynchronous accept. An accept that finishes later runs in the callback, and one
    /// that finishes at once runs on this thread after BeginAccept returns, so each connection is
    /// handled exactly once. SocketAccepted arms the next accept.
    /// </summary>
    private void StartListening()
    {
        if (m_Listener == null)
        {
            return;
        }

        try
        {
            var ar = m_Listener.BeginAccept(iar =>
            {
                if (!iar.CompletedSynchronously)
                {
                    try
                    {
                        // Get the listening socket object
                        Socket? listener = iar.AsyncState as Socket;
                        if (listener != null)
                        {
                            var accepted = listener.EndAccept(iar);
                            SocketAccepted(accepted);
                        }
                        else if (m_Enabled)
                        {
                            // While still enabled, a lost listener is rebuilt and the accept is
                            // armed again on the thread pool rather than inside this callback.
                            s_Logger.Error($"{nameof(StartListening)}: Listener closed? Create new...");
                            CreateListener();
                            Task.Run(StartListening);
                        }
                        else
                        {
                            s_Logger.Info($"{nameof(StartListening)}: disabled");
                        }
                    }
                    catch (Exception e)
                    {
                        if (m_Enabled)
                        {
                            s_Logger.Error($"{nameof(StartListening)}(1): {e}");
                            CreateListener();
                            Task.Run(StartListening);
                        }
                        else
                        {
                            s_Logger.Info($"{nameof(StartListening)}(1): disabled");
                        }
                    }
                }
            }, m_Listener);

            if (ar.CompletedSynchronously)
            {
                // The socket is the return value of the EndAccept() method
                var accepted = m_Listener.EndAccept(ar);
                SocketAccepted(accepted);
            }
        }
        catch (Exception e)
        {
            s_Logger.Error($"{nameof(StartListening)}(2): {e}");
        }
    }

    /// <summary>
    /// Starts one read into ReceiveBuffer at offset TotalBytesReceived plus PartialBytesReceived
    /// for the bytes still wanted. Each completion is passed to ReceivedData and then starts the
    /// next read on the context it returns. The chain ends when that context is null or has no
    /// socket.
    /// </summary>
    private void StartReceive(IServiceContext? context, int recursion)
    {
        try
        {
            // A closed socket or a missing engine quietly ends this connection's receive chain.
            if (context?.Socket == null || context.ProtocolEngine == null)
            {
                return;
            }

            var remainingReceive = context.ProtocolEngine.NumberOfBytesToRead - context.PartialBytesReceived;

            s_Logger.Debug("{context} Cycle {recursion} reading {remainingReceive} bytes", context, recursion,
                remainingReceive);

            // Start an asynchronous receive operation
            var ar = context.Socket.BeginReceive(context.ReceiveBuffer,
                context.TotalBytesReceived + context.PartialBytesReceived,
                remainingReceive, 0, iar =>
                {
                    // The callback handles only asynchronous completions; synchronous ones are
                    // processed after BeginReceive returns below. A context whose socket was
                    // already cleared is skipped.
                    if (!iar.CompletedSynchronously && context.Socket != null)
                    {
                        try
                        {
                            // Called when the asynchronous background receive has completed
                            int receivedBytes = context.Socket.EndReceive(iar, out var error);

                            // Processes the received string
                            IServiceContext? ctx = ReceivedData(context, receivedBytes, error);

                            StartReceive(ctx, 1);
                        }
                        catch (Exception e)
                        {
                            s_Logger.Error($"StartReceive (1): {e}");
                        }
                    }
                }, context);

            // Special case: The operation completed synchronously without blocking
            if (ar is { CompletedSynchronously: true } && context.Socket != null)
            {
                int receivedBytes = context.Socket.EndReceive(ar, out var error);

                IServiceContext? usedContext = ReceivedData(context, receivedBytes, error);
                if (usedContext?.Socket == null)
                {
                    return;
                }

                // If the receive operation has completed synchronously and has accomplished lots
                // of work to parse the thing already, it is time to wait some fractions of a second to
                // let the CPU handle other jobs

                if (++recursion > 500 && usedContext.TotalBytesReceived == 0)
                {
                    recursion = 1;
                    Task.Run(() => { StartReceive(usedContext, recursion); }); // don't hog other dispatchers
                }
                else
                {
                    StartReceive(usedContext, recursion);
                }
            }
        }
        catch (Exception e)
        {
            ReceiveExceptionHandler(context?.Socket, context, e, nameof(StartReceive));
        }
    }

    /// <summary>
    /// Copies DId, DLoc and Version from the object's header into the context, resets the service
    /// type when DId changes, and makes an Inactive context NormalLife. It also takes the engine's
    /// encoding when there is one. It is used for a context's first object and after allocating a
    /// context.
    /// </summary>
    private static void UpdateContext(IServiceContext context, IMilanixBase asaObject)
    {
        string convctx = context.ToString()!;

        var login = asaObject as IMilanixLogin;
        if (login != null)
        {
            s_Logger.Trace($"{convctx} {nameof(UpdateContext)}: {asaObject}, Action {login.Action}");
        }
        else
        {
            s_Logger.Info($"{convctx} {nameof(UpdateContext)}: {asaObject}, no login object?!");
        }

        if (context.DId != asaObject.Header.DId)
        {
            s_Logger.Trace($"{convctx} {nameof(UpdateContext)}: Changing DId from '{context.DId}' to '{asaObject.Header.DId}'");
            context.DId = asaObject.Header.DId;
            context.SetType(context.DId.GetServiceType());
        }

        if (context.DLoc != asaObject.Header.DLoc)
        {
            s_Logger.Trace($"{convctx} {nameof(UpdateContext)}: Changing DLoc from '{context.DLoc}' to '{asaObject.Header.DLoc}'");
            context.DLoc = asaObject.Header.DLoc;
        }

        context.Version = asaObject.Header.Version;

        if (context.State == ServiceState.Inactive)
        {
            context.State = ServiceState.NormalLife;
        }

        if (context.ProtocolEngine?.Encoding != null)
        {
            context.Encoding = context.ProtocolEngine.Encoding;
        }

        s_Logger.Debug("{ctx} {nameof} based on {obj}, Encoding {code}", context, nameof(UpdateContext), asaObject,
            context.Encoding.CodePage);
    }

    /// <summary>
    /// The listener binds to this TCP port on every IPv4 address.
    /// </summary>
    private const int MilanixPort = 23232;
    /// <summary>
    /// Guarded by s_Guard; entries are added on accept and removed once a key is known, on receive
    /// errors, or when everything is disconnected.
    /// </summary>
    private readonly List<IServiceContext> m_AcceptedContexts;
    private readonly IMilanixDomainFactory m_DomainFactory;
    private readonly IInputQueue<IMilanixBase> m_InputQueue;
    private readonly ILicenseInformation m_LicenseInformation;
    private readonly INetworkInfo m_NetworkInfo;
    private readonly IProtocolEngineFactory m_ProtocolEngineFactory;
    private readonly IReadyQueue<IMilanixBase> m_ReadyQueue;
    private readonly IRuntimeSettings m_RuntimeSettings;
    private readonly ITransferFactory m_TransferFactory;
    private static readonly Logger s_Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Volatile because socket and listener callback threads read it without taking s_Guard.
    /// </summary>
    private volatile bool m_Enabled;
    /// <summary>
    /// Replaced by CreateListener and cleared by the disable path and by failed accepts; the accept
    /// callback reads it without locking.
    /// </summary>
    private Socket? m_Listener;
}
