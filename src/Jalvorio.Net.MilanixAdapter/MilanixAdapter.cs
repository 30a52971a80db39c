/*
 * Sends serialized messages over the socket held in an IServiceContext and tears the connection
 * down on completion or error. Each Send overload has the serializer fill context.SendBuffer.
 * BeginSend then starts an asynchronous socket write, and its callback EndSend resumes partial
 * writes until the whole buffer is out, then clears it. A non-null SendBuffer marks a write in
 * progress, so new data is queued, skipped with a warning, or left for a later call to
 * Send(context). Errors from either half of the write go through HandleException, which
 * disconnects the context or resets its buffer, depending on the exception type.
 */
using System;
using System.Net.Sockets;
using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;
using NLog;

namespace Jalvorio.Net.MilanixAdapter
{
    public class MilanixAdapter : IMilanixAdapter
    {
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// BeginSend transmits whatever context.SendBuffer holds after these serializer calls,
        /// which take a dto, a Milanix object or, for a blob in progress, the context itself.
        /// </summary>
        private readonly IMilanixSerializer m_Serializer;

        #region Constructor

        public MilanixAdapter(IMilanixSerializer serializer)
        {
            // Not checked here; the two data-taking Send overloads throw ArgumentNullException
            // later if it is null.
            m_Serializer = serializer;
        }

        #endregion

        /// <summary>
        /// A null context is ignored. Closes the socket if there is one and resets every send field
        /// except the queue, so a later BeginSend on this context takes its closed-socket branch
        /// and clears the queue too.
        /// </summary>
        public void Disconnect(IServiceContext context)
        {
            if (context != null)
            {
                m_Logger.Debug($"Closing socket in context {context}");
                if (context.Socket != null) DisconnectSocket(context.Socket);
                context.Socket = null;
                context.SendBuffer = null;
                context.SendBlobBuffer = null;
                context.SendBlobBytesStillToTransmit = 0;
            }
        }

        // send from send-queue
        public void Send(IServiceContext context)
        {
            if (context == null) throw new ArgumentNullException("context", "context");

            // An older context with unsent data gets its write started before this one's own data.
            // It is unlinked first so that the next call does not send it again.
            var oldContext = context.OldContext;
            // If there was an old context storing unsent data, send it first
            if (oldContext != null && oldContext.SendBuffer != null)
            {
                context.OldContext = null;
                BeginSend(oldContext);
            }

            // A non-null buffer means a write is still pending, so nothing new is serialized.
            // Otherwise an unfinished blob takes priority over the queue, and at most one queued
            // dto is serialized per call.
            if (context.SendBuffer == null)
            {
                if (context.SendBlobBuffer != null)
                {
                    m_Serializer.SerializeNextBlob(context);
                }
                else if (context.SendQueue.Count > 0)
                {
                    //Now get the next dto from the queue
                    IDataTransferObject dto = context.SendQueue.Dequeue();
                    if(context.SendQueue.Count > 0)
                    {
                        m_Logger.Debug($"{context} Sending from queue, {context.SendQueue.Count} item(s) still in send queue");
                    }
                    m_Serializer.Serialize(dto, context);
                }
            }
            else
            {
                m_Logger.Warn($"{context} has unsent data (1)");
            }
            // The write only starts when the context may receive. Otherwise the serialized bytes
            // stay in SendBuffer, and later Send calls log them as unsent data.
            if (context != null && context.CanReceive && context.SendBuffer != null)
            {
                BeginSend(context);
            }
        }

        // basic send in case an event shall send an answer
        public void Send(IServiceContext context, IMilanixBase data)
        {
            if (context == null) throw new ArgumentNullException("context", "context");
            if (data == null) throw new ArgumentNullException("data", "Milanix data");
            if (m_Serializer == null) throw new ArgumentNullException("m_Serializer", "Serializer");

            // While a write is pending, this data is neither sent nor queued; only a warning is
            // logged.
            if (context.SendBuffer != null)
            {
                m_Logger.Warn($"{context} has unsent data (2)");
            }
            else
            {
                m_Serializer.Serialize(data, context);
                BeginSend(context);
            }
        }

        // basic send in case an event shall send an answer
        public void Send(IServiceContext context, IDataTransferObject dto)
        {
            if (context == null) throw new ArgumentNullException("context", "context");
            if (dto == null) throw new ArgumentNullException("dto", "DataTransferObject");
            if (m_Serializer == null) throw new ArgumentNullException("m_Serializer", "Serializer");

            // Unlike the Milanix overload, a busy context keeps the dto in its queue, where a
            // later Send(context) call will take it.
            if (context.SendBuffer != null)
            {
                m_Logger.Warn($"{context} has unsent data (dto)");
                context.SendQueue.Enqueue(dto);
            }
            else
            {
                m_Serializer.Serialize(dto, context);
                BeginSend(context);
            }
        }

        private void BeginSend(IServiceContext context)
        {
            if (context == null) throw new ArgumentNullException("context", "context");

            // Without a socket nothing can be sent, so all pending send state, including the
            // queue, is dropped.
            if (context.Socket == null)
            {
                if(context.Type == ServiceType.EndUser)
                {
                    context.CanReceive = (context.Type == ServiceType.Controller);                    
                }
                
                context.SendBuffer = null;
                context.SendBlobBuffer = null;
                context.SendBlobBytesStillToTransmit = 0;
                context.SendQueue.Clear();
                m_Logger.Debug($"{context} Socket is already closed, buffer cleared");
                return;
            }

            try
            {
                if (context.SendBuffer != null)
                {
                    // The first two bytes are decoded and only the first character is checked.
                    // Anything but 'E' sets CanReceive to whether this is a Controller context, so
                    // for other types Send(context) starts no further writes while it stays false.
                    // A buffer shorter than two bytes throws here and ends up in HandleException's
                    // general branch.
                    if (context.Encoding.GetChars(context.SendBuffer, 0, 2)[0] != 'E')
                    {
                        context.CanReceive = (context.Type == ServiceType.Controller);
                    }

                    if (context.Socket != null)
                    {
                        // Reset because EndSend adds each completed chunk to this counter to
                        // detect partial writes of the same buffer.
                        context.PartialBytesSent = 0;
                        int sizeToSend = context.SendBuffer.Length;
                        m_Logger.Debug($"{context} > {sizeToSend,4} Bytes [{context.SendBuffer.DumpString(0, context.Encoding)}] ({context.IdOfLastRecordSent})");
                        // EndSend runs on completion, receiving the context as its state object.
                        context.Socket.BeginSend(context.SendBuffer, 0, sizeToSend, SocketFlags.None, EndSend, context);
                        // No exception here means data has successfully been written to the TX buffer!
                    }
                }
                else
                {
                    m_Logger.Warn($"{context} SendBuffer is null");
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, context, "BeginSend");
            }
        }

        /// <summary>
        /// Shuts down and disconnects a connected socket, logging any exception from that. The
        /// final Close also runs for sockets that were not connected.
        /// </summary>
        private void DisconnectSocket(Socket socket)
        {
            if (socket != null && socket.Connected)
            {
                m_Logger.Trace($"Disconnect and close socket {socket.Handle}");
                try
                {
                    if (socket.Connected)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Disconnect(false);
                        socket.Close();
                    }
                }
                catch (Exception ex)
                {
                    m_Logger.Warn($"{ex}");
                }
            }
            socket?.Close();
        }

        private void EndSend(IAsyncResult ar)
        {
            var disconnect = false;

            // Retrieve the state object and the client socket 
            // from the asynchronous state object.
            var context = (IServiceContext)ar.AsyncState;
            if (context != null)
            {
                try
                {
                    // If Disconnect or HandleException cleared the socket or buffer while the
                    // write was in flight, EndSend is not called on the socket and only a log line
                    // is written.
                    if (context.Socket != null && context.SendBuffer != null)
                    {
                        // The total size to be sent
                        var sendBufferSize = context.SendBuffer.Length;
                        // The size just sent, this way we can know, if a partial sent took place
                        var bytesSent = context.Socket.EndSend(ar);
                        m_Logger.Trace($"{context} {bytesSent} bytes transmitted, total size {sendBufferSize}, partial {context.PartialBytesSent}");

                        // Check, if the transmission went as exoected (all bytes were sent)
                        if (context.PartialBytesSent + bytesSent == sendBufferSize)
                        {
                            context.PartialBytesSent = 0;
                            // Only a fully transmitted buffer updates the send time and frees the
                            // context for the next item.
                            context.TimeOfLastRecordSent = DateTime.Now;
                            // This item is done, clear the send buffer
                            context.SendBuffer = null;
                            // The next item from the queue will be handled by the serializer
                            m_Logger.Trace($"{context} transmitted {bytesSent} bytes, send buffer cleared ({context.IdOfLastRecordSent})");

                            if (context.DisconnectAfterSend)
                            {
                                m_Logger.Info($"{context} DisconnectAfterSend, closing socket");
                                disconnect = true;
                            }
                        }
                        else if (bytesSent > 0)
                        {
                            // Send in parts. Send the remainder
                            m_Logger.Trace($"{context} Partial old {context.PartialBytesSent}");
                            // Example with a 100-byte buffer: the first callback returns 60, and
                            // 0+60 is not 100, so PartialBytesSent becomes 60 and the remaining 40
                            // bytes are sent from offset 60. The next callback returns 40, and
                            // 60+40 == 100 completes the item.
                            context.PartialBytesSent += bytesSent;
                            int offset = context.PartialBytesSent;
                            int bytesStillToTransmit = sendBufferSize - offset;
                            m_Logger.Error($"{context} PartialSend transmitted {offset}, missing {bytesStillToTransmit} ({context.IdOfLastRecordSent})");
                            context.Socket.BeginSend(context.SendBuffer, offset, bytesStillToTransmit, SocketFlags.None, EndSend, context);
                        }
                        else
                        {
                            // Zero bytes written leaves the buffer set, so the context stays busy
                            // and later Send calls find unsent data.
                            m_Logger.Error($"{context} Transmitted {bytesSent} bytes ({context.IdOfLastRecordSent})");
                        }
                    }
                    else if (context.Socket == null)
                    {
                        m_Logger.Debug($"{context} Socket closed ({context.IdOfLastRecordSent})");
                    }
                    else
                    {
                        m_Logger.Warn($"{context} Send buffer was already cleared?");
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex, context, "EndSend");
                }
                // The next item is handled by the serializer, the queue is only checked there.

                // This needs to be called in an orderly fashion, we mustnt kill the context before it was retrieved
                if (disconnect) Disconnect(context);
            }
        }

        /// <summary>
        /// Chooses cleanup by exception type. Socket errors disconnect the whole context, while the
        /// other types only reset SendBuffer (and, for ObjectDisposedException, the socket) without
        /// touching the queue or blob state. With a null context every branch only logs.
        /// </summary>
        private void HandleException(Exception e, IServiceContext context, string info)
        {
            var socketException = e as SocketException;
            if (socketException != null)
            {
                var socketError = socketException.SocketErrorCode;
                if (context != null)
                {
                    m_Logger.Debug($"{info}: Socket error {socketError} for {context} ({context.IdOfLastRecordSent})");
                    // Disconnect also clears blob state and the socket, so a later BeginSend on
                    // this context drops its queue.
                    Disconnect(context);
                }
                else
                {
                    m_Logger.Debug($"{info}: Socket error {socketError}, no context");
                }
            }
            else if (e is ObjectDisposedException)
            {
                // This occurs when the socket was closed and the context destructed
                if (context != null)
                {
                    m_Logger.Debug($"{info}: Socket already closed for {context} ({context.IdOfLastRecordSent})");
                    context.Socket?.Close();
                    context.Socket = null;
                    context.SendBuffer = null;
                }
                else
                {
                    m_Logger.Debug($"{info}: Context already disposed?");
                }
            }
            else if (e is NullReferenceException)
            {
                // This occurs when the buffer was cleared while a parallel process tried to send
                if (context != null)
                {
                    if (context != null && context.Socket != null && context.SendBuffer != null)
                    {
                        m_Logger.Warn($"{info}: Got NullReferenceException: Socket {(context.Socket != null ? "valid" : "is null")}, SendBuffer {(context.SendBuffer != null ? "valid" : "is null")}, Key {context.ShortKey} ({context.IdOfLastRecordSent})");
                    }
                    else if (context.Socket == null)
                    {
                        m_Logger.Debug($"{info}: Socket closed for {context} ({context.IdOfLastRecordSent})");
                    }
                    else
                    {
                        m_Logger.Debug($"{info}: Socket exists, but SendBuffer is null for {context} ({context.IdOfLastRecordSent})");
                    }
                    // Cleared in every branch so the next Send can serialize new data.
                    context.SendBuffer = null;
                }
            }
            else if (e is ArgumentNullException)
            {
                // This occurs when we try to EndSend on a socket which was already disposed
                if (context != null)
                {
                    m_Logger.Warn($"{info}: Got ArgumentNullException: Socket {(context.Socket != null ? "valid" : "is null")}, SendBuffer {(context.SendBuffer != null ? "valid" : "is null")}, Key {context.ShortKey} ({context.IdOfLastRecordSent})");
                    // This has also been observed in socket shutdown situations, so reset the buffer here too
                    // http://connect.microsoft.com/VisualStudio/feedback/details/568202/important-behavior-change-in-socket-disposed-in-net-framework-3-5-sp1
                    context.SendBuffer = null;
                }
                else
                {
                    m_Logger.Debug($"{info}: {e.Message}, no context");
                }
            }
            else
            {
                if (context != null)
                {
                    m_Logger.Error($"{info}: {e} for {context} ({context.IdOfLastRecordSent})");
                    // Any other exception also frees the buffer, so the failed item is lost rather
                    // than retried.
                    context.SendBuffer = null;
                }
                else
                {
                    m_Logger.Debug($"{info}: {e.Message}, no context");
                }
            }
        }
    }
}
