/*
 * Turns protocol records into fixed-width byte frames and stores each finished frame in the
 * service context's SendBuffer. A public Serialize overload writes a common header (id, version,
 * destination id, destination location, timestamp) and then the body for the record kind. Every
 * field passes through WriteString, which pads or truncates it to an exact character count and
 * converts that count to bytes for the context encoding. When a data record carries blob content,
 * the serializer saves that content and a remaining-byte counter in the context. Repeated
 * SerializeNextBlob calls then cut it into chunks until the counter reaches zero and the buffer is
 * cleared.
 */
using System.Globalization;
using System.Text;
using Jalvorio.Net.Infrastructure;
using NLog;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;


namespace Jalvorio.Net.Serializer;

/// <summary>
/// Keeps no instance state of its own: everything that must last between calls, such as the pending
/// blob, is stored on the IServiceContext passed in.
/// </summary>
public class Serializer : IMilanixSerializer
{
    private static readonly ILogger s_Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Uses the context attached to the record; if none is attached it only logs a fatal message,
    /// so no frame is built and the context's SendBuffer is not touched.
    /// </summary>
    public void Serialize(IMilanixBase data)
    {
        if (data.Context != null)
        {
            Serialize(data, data.Context);
        }
        else
        {
            s_Logger.Fatal("Context is missing for {data}!", data.Header.ToString());
        }
    }

    /// <summary>
    /// Checks the context first, so a null context or missing encoding throws before any bytes are
    /// written. The whole frame is built in memory and assigned to SendBuffer in one step.
    /// </summary>
    public void Serialize(IMilanixBase data, IServiceContext context)
    {
        CheckContext(context);

        using (MemoryStream memoryStream = new())
        {
            SerializeInStream(data, memoryStream, context);
            // Replaces any earlier SendBuffer; CheckContext only logs when an unsent buffer is
            // still present and does not stop the overwrite.
            context.SendBuffer = memoryStream.ToArray();
        }
    }

    /// <summary>
    /// Same flow as the record overload, but the transfer-object writer emits the data header and
    /// body itself and may also set up blob state on the context.
    /// </summary>
    public void Serialize(IDataTransferObject data, IServiceContext context)
    {
        CheckContext(context);

        using (MemoryStream memoryStream = new())
        {
            SerializeInStream(data, memoryStream, context);
            context.SendBuffer = memoryStream.ToArray();
        }
    }

    /// <summary>
    /// Must follow a Serialize call that stored blob content in the context. Each call produces one
    /// chunk frame; the caller repeats it until SendBlobBuffer becomes null again.
    /// </summary>
    public void SerializeNextBlob(IServiceContext context)
    {
        if (context.SendBlobBuffer == null)
        {
            // No blob is pending, either because none was set up or because the last chunk was
            // already sent and the buffer was cleared.
            throw new ArgumentNullException("SendBlobBuffer", "context.SendBlobBuffer");
        }

        using (MemoryStream memoryStream = new())
        {
            BuildNextBlob(memoryStream, context);
            context.SendBuffer = memoryStream.ToArray();
        }
    }

    /// <summary>
    /// Writes a 45-character chunk header (1+5+10+10+14+1+4) and then raw bytes copied from
    /// SendBlobBuffer, moving forward by the number of bytes still to send.
    /// </summary>
    private void BuildNextBlob(Stream stream, IServiceContext context)
    {
        var encoding = context.Encoding;

        // The chunk size is 979 bytes for versions other than 02.00 and 03.00, and 2003 otherwise.
        // For the two UTF-16 encodings it doubles to 4006, because the blob is copied as raw
        // bytes.
        int dataSize = context.Version != "02.00" && context.Version != "03.00"
            ? 979
            : encoding.Equals(Encoding.Unicode) || encoding.Equals(Encoding.BigEndianUnicode)
                ? 2 * 2003 // Unicode
                : 2003; // Ascii, UTF-8, UTF-7


        // Example with a 5000-byte blob on 03.00 and UTF-8: the first call has offset 0 and sends
        // 2003 bytes, leaving 2997. The second has offset 2003 and leaves 994. The third has
        // offset 4006 and is the last one.
        int offset = context.SendBlobBuffer!.Length - context.SendBlobBytesStillToTransmit;

        // Exactly dataSize bytes remaining still counts as Last, so a blob never ends with an
        // empty More chunk.
        BlobSequence sequence = context.SendBlobBytesStillToTransmit > dataSize ? BlobSequence.More : BlobSequence.Last;
        if (sequence == BlobSequence.Last)
        {
            // The last chunk sends only what is left, so the Write below never reads past the end
            // of the buffer.
            dataSize = context.SendBlobBytesStillToTransmit;
        }
        else
        {
            // The counter is lowered only for More chunks; on the last chunk it is reset to zero
            // after the bytes are written.
            context.SendBlobBytesStillToTransmit -= dataSize;
        }

        // Header, 1 char
        WriteString(stream, HeaderId.Blob.ToAwnString(), 1, encoding);

        // Version, 5 char
        WriteString(stream, context.Version, 5, encoding);

        // Destination Id, 10 char
        WriteString(stream, context.SendBlobDId!, 10, encoding);

        // Destination Location, 10 char
        WriteString(stream, context.SendBlobDLoc!, 10, encoding);

        // TimeStamp, 14 char
        WriteString(stream, DateTime.Now.ToAwnString(), 14, encoding);

        // Order Status, 1 char
        WriteString(stream, sequence.ToAwnString(), 1, encoding);

        // Number of character in sent message, 4 char
        WriteString(stream, dataSize.ToAwnString(), 4, encoding);

        // Raw blob bytes are written without re-encoding, unlike every header field.
        stream.Write(context.SendBlobBuffer, offset, dataSize);

        // Clearing the buffer on the last chunk ends the sequence; any later SerializeNextBlob
        // call throws until a new blob is registered.
        if (sequence == BlobSequence.Last)
        {
            context.SendBlobBytesStillToTransmit = 0;
            context.SendBlobBuffer = null;
        }
    }

    /// <summary>
    /// Throws only for a null context or a missing encoding. A leftover SendBuffer on a context
    /// that cannot receive is only logged as an error, and serialization goes on.
    /// </summary>
    private void CheckContext(IServiceContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        else if (context.Encoding == null)
        {
            throw new ArgumentNullException("context has no encoding: " + context.ShortKey);
        }

        // Reaching this point means context is non-null, so this check only decides whether the
        // pending-send warning is logged.
        if (context != null && context.SendBuffer != null && !context.CanReceive)
        {
            s_Logger.Error($"Context {context.ShortKey}: Send in progress? Send buffer is filled!");
        }
    }

    /// <summary>
    /// Writes only the sequence flag and the 4-character length that follow the common header, then
    /// the raw Data bytes. The length field is taken from blobHeader.Length, not from the size of
    /// Data.
    /// </summary>
    private static void SerializeBlob(IMilanixBlob blobHeader, Stream stream, Encoding encoding)
    {
        // Header
        WriteString(stream, blobHeader.Sequence.ToAwnString(), 1, encoding);

        // Number of character in sent message
        WriteString(stream, blobHeader.Length.ToAwnString(), 4, encoding);

        if (blobHeader.Data != null)
        {
            // Data
            stream.Write(blobHeader.Data, 0, blobHeader.Data.Length);
        }
    }

    /// <summary>
    /// Writes the 40-character header shared by all record kinds. The version field goes through
    /// the downgrade rules instead of being copied as is.
    /// </summary>
    private static void SerializeHeader(IMilanixHeader header, Stream stream, IServiceContext context)
    {
        var encoding = context.Encoding;

        // Header
        WriteString(stream, header.Id.ToAwnString(), 1, encoding);

        // Version
        SerializeHeaderVersion(context, stream, header.Version);

        // Destination Id
        WriteString(stream, header.DId, 10, encoding);

        // Destination Location
        WriteString(stream, header.DLoc, 10, encoding);

        // TimeStamp
        WriteString(stream, header.TimeStamp.ToAwnString(), 14, encoding);
    }

    /// <summary>
    /// Adjusts the record's version to what the connected peer's version can accept. A 03.00 peer
    /// gets the record version unchanged. A 02.00 peer sees 03.00 as 02.00. A 01.75 peer sees 03.00
    /// or 02.00 as 01.75. A 01.50 peer sees anything newer as 01.50. Older record versions pass
    /// through unchanged.
    /// </summary>
    private static void SerializeHeaderVersion(IServiceContext context, Stream stream, string headerVersion)
    {
        var encoding = context.Encoding;

        // 4.5.a.3.8 (3) When sending and receiving version 3.0 data sets address fixed fields shall only be filled with information based on set 3.0, independently of the version of the data se
        // 4.5.a.3.9 (4) When sending version 3.0 data sets to a system with service version 2.0 the version number shall be reset to 2.0. Likewise, version 2.0 data sets received or sent by syst
        //           or version 3.0 data sets received or sent by systems using other previous versions shall keep their orginal version number.
        if (context.Version == "03.00")
        {
            WriteString(stream, headerVersion, 5, encoding);
        }
        else if (context.Version == "02.00")
        {
            // 02.00 receives 03.00 or 02.00
            var version = headerVersion == "03.00" ? "02.00" : headerVersion;
            WriteString(stream, version, 5, encoding);
        }
        else if (context.Version == "01.75")
        {
            if (headerVersion == "03.00" || headerVersion == "02.00")
            {
                WriteString(stream, "01.75", 5, encoding);
            }
            else
            {
                WriteString(stream, headerVersion, 5, encoding);
            }
        }
        else if (context.Version == "01.50")
        {
            if (headerVersion == "03.00" || headerVersion == "02.00" || headerVersion == "01.75")
            {
                WriteString(stream, "01.50", 5, encoding);
            }
            else
            {
                WriteString(stream, headerVersion, 5, encoding);
            }
        }
        else
        {
            // An unknown peer version is logged, and the record's own version is still written so
            // the frame keeps its fixed layout.
            s_Logger.Error($"Unexpected version {context.Version} in SerializeHeaderVersion");
            WriteString(stream, headerVersion, 5, encoding);
        }
    }

    /// <summary>
    /// The header is written before the switch, so a HeaderId.None or unknown id throws only after
    /// 40 characters are already in the stream. The caller's MemoryStream is discarded in that
    /// case.
    /// </summary>
    private static void SerializeInStream(IMilanixBase data, Stream stream, IServiceContext context)
    {
        s_Logger.Trace($"{context} SerializeInStream: encoding {context.Encoding.EncodingName}, IsSingleByte {context.Encoding.IsSingleByte}");

        SerializeHeader(data.Header, stream, context);

        switch (data.Header.Id)
        {
            case HeaderId.Login:
                // This is the only case passed without the null-forgiving cast; SerializeLogin
                // writes nothing when the record does not implement IMilanixLogin.
                SerializeLogin(data as IMilanixLogin, stream, context.Encoding);
                break;

            case HeaderId.Data:
                // Passes the whole context, not only the encoding, because the data body may store
                // blob state and depends on the peer version.
                SerializeSendData((data as IMilanixData)!, stream, context);
                break;

            case HeaderId.Ready:
                SerializeReady((data as IMilanixReady)!, stream, context.Encoding);
                break;

            case HeaderId.Message:
                SerializeMessage((data as IMilanixMessage)!, stream, context.Encoding);
                break;

            case HeaderId.Blob:
                SerializeBlob((data as IMilanixBlob)!, stream, context.Encoding);
                break;

            case HeaderId.None:
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Builds a data frame straight from a transfer object. It writes the same header and reference
    /// fields that SerializeHeader and SerializeReference produce for the record path, so the
    /// layouts of the two paths must stay in line.
    /// </summary>
    private static void SerializeInStream(IDataTransferObject data, Stream stream, IServiceContext context)
    {
        var encoding = context.Encoding;

        s_Logger.Trace($"{context} SerializeInStream: encoding {context.Encoding.EncodingName} IsSingleByte {context.Encoding.IsSingleByte}");

        // The header id is always Data here, whatever the transfer object holds.
        WriteString(stream, HeaderId.Data.ToAwnString(), 1, encoding);

        // Version
        SerializeHeaderVersion(context, stream, data.Version);

        // Destination Id
        WriteString(stream, data.DId, 10, encoding);

        // Destination Location
        WriteString(stream, data.DLoc, 10, encoding);

        // TimeStamp
        WriteString(stream, data.TimeStamp.ToAwnString(), 14, encoding);

        // Operation
        WriteString(stream, data.Operation.ToAwnString(), 1, encoding);

        // Reference
        WriteString(stream, data.ReferenceId.ToAwnString(), 1, encoding);
        // These five fields (10+10+15+25+10 characters) follow the same order and widths as
        // SerializeReference.
        WriteString(stream, data.VehicleKba, 10, encoding);
        WriteString(stream, data.CustomerNumber, 10, encoding);
        WriteString(stream, data.VehicleRegistration, 15, encoding);
        WriteString(stream, data.VehicleIdentification, 25, encoding);
        WriteString(stream, data.OrderNumber, 10, encoding);

        // Position
        if (data.Position == -1)
        {
            // Position -1 is written as four blanks and -2 as four asterisks; any other value goes
            // through ToAwnString into the 4-character field.
            WriteString(stream, "    ", 4, encoding);
        }
        else if (data.Position == -2)
        {
            WriteString(stream, "****", 4, encoding);
        }
        else
        {
            WriteString(stream, data.Position.ToAwnString(), 4, encoding);
        }

        // Result
        WriteString(stream, data.Result, 80, encoding);

        // DataType
        if (data.DataType != DataType.Data)
        {
            // Any non-Data type registers the transfer object's blob for later chunking, even when
            // BlobData is null. In that case the buffer stays null, the counter is 0, and
            // SerializeNextBlob will throw.
            context.SendBlobBuffer = data.BlobData;
            context.SendBlobBytesStillToTransmit = data.BlobData?.Length ?? 0;
            context.SendBlobDId = data.DId;
            context.SendBlobDLoc = data.DLoc;

            WriteString(stream, data.DataType.ToAwnString(), 1, encoding);

            // Only Text carries inline characters here, capped at 1847. Every other non-Data type
            // writes a zero length and sends its content only through blob chunks.
            if (data.DataType == DataType.Text)
            {
                if (!string.IsNullOrEmpty(data.Data))
                {
                    // Example: a 2000-character text writes the length 1847 and then its first
                    // 1847 characters; a 100-character text writes 100 and the full text.
                    int length = data.Data.Length;
                    if (length > 1847)
                    {
                        length = 1847;
                    }

                    WriteString(stream, length.ToAwnString(), 4, encoding);
                    WriteString(stream, data.Data, length, encoding);
                }
                else
                {
                    WriteString(stream, "0000", 4, encoding);
                }
            }
            else
            {
                WriteString(stream, "0000", 4, encoding);
            }
        }
        else
        {
            WriteString(stream, DataType.Data.ToAwnString(), 1, encoding);

            // Data for a customer-service destination is resized to match the peer's version; any
            // other data only has its declared length capped.
            if (ServiceExtensions.IsCustomerService(data.DId) && !string.IsNullOrEmpty(data.Data))
            {
                SerializePatchedDataSize(data, stream, context);
            }
            else
            {
                // DataLength is the declared length, not the string length. If Data is shorter,
                // WriteString pads the text to the declared count with spaces.
                int originalLength = data.DataLength;

                // Peers on versions other than 02.00 and 03.00 get at most 823 characters, while
                // 02.00 and 03.00 get at most 1847. Example: a 1000-character body goes to a 01.75
                // peer as 823 and to a 03.00 peer as 1000.
                if (context.Version != "02.00" && context.Version != "03.00" && originalLength > 823)
                {
                    originalLength = 823;
                }
                else if (originalLength > 1847)
                {
                    originalLength = 1847;
                }

                WriteString(stream, originalLength.ToAwnString(), 4, encoding);

                // With empty Data only the length field is written, even if the declared length is
                // above zero.
                if (!string.IsNullOrEmpty(data.Data))
                {
                    WriteString(stream, data.Data, originalLength, encoding);
                }
            }
        }
    }

    /// <summary>
    /// Writes the login body after the header. The two quality enums are written as their numeric
    /// values in one character, and Repeat is written as the character for its numeric value.
    /// </summary>
    private static void SerializeLogin(IMilanixLogin? login, Stream stream, Encoding encoding)
    {
        if (login != null)
        {
            // Action
            WriteString(stream, login.Action.ToAwnString(), 1, encoding);

            // Priority
            WriteString(stream, login.Prio.ToAwnString(), 4, encoding);

            // Outputquality
            WriteString(stream, ((int)login.OutputQuality).ToString(CultureInfo.InvariantCulture), 1, encoding);

            // InputQuality
            WriteString(stream, ((int)login.InputQuality).ToString(CultureInfo.InvariantCulture), 1, encoding);

            // SystemKey
            WriteString(stream, login.Key, 20, encoding);

            // Repeat
            WriteString(stream, ((char)login.Repeat).ToString(CultureInfo.InvariantCulture), 1, encoding);

            // SincePointInTime
            WriteString(stream, login.SincePointInTime.ToAwnString(), 14, encoding);

            // Info
            WriteString(stream, login.Info, 80, encoding);
        }
    }

    /// <summary>
    /// A message body is a 4-character number, a 1-character severity and an 80-character text,
    /// each padded or cut by WriteString.
    /// </summary>
    private static void SerializeMessage(IMilanixMessage msg, Stream stream, Encoding encoding)
    {
        WriteString(stream, msg.Number.ToAwnString(), 4, encoding);
        WriteString(stream, msg.Severity.ToAwnString(), 1, encoding);
        WriteString(stream, msg.Message, 80, encoding);
    }

    /// <summary>
    /// Record version of the size adjustment for customer-service data. It is based on data.Length
    /// and has the same 01.75 and 01.50 rules as the transfer-object overload below, which shows
    /// worked numbers. The 4-character length field carries size plus delta. The body is size
    /// characters of content followed by delta spaces.
    /// </summary>
    private static void SerializePatchedDataSize(IMilanixData data, Stream stream, IServiceContext context)
    {
        var encoding = context.Encoding;

        int size = data.Length;
        int delta = 0;
        // The two reference ids choose the slice tables used to write structured content field by
        // field, and the version-specific shrink amounts.
        bool isOrderService = data.Reference.Id == ReferenceId.Appli;
        bool isVehicleService = data.Reference.Id == ReferenceId.Appli2;
        if (context.Version != "03.00" && context.Version != "02.00")
        {
            if (context.Version == "01.75")
            {
                // Bodies shorter than 823 are never cut; the missing part is written as delta
                // trailing spaces, so the frame is 823 characters long.
                if (data.Length != 0 && data.Length < 823)
                {
                    s_Logger.Error($"{context} Blow up 01.75 data from {data.Length} to 823");
                    delta = 823 - data.Length;
                }
                else if (data.Length >= 823)
                {
                    s_Logger.Debug($"{context}: Shrink data from {data.Length} to 01.75: 823");
                    size = 823;

                    // Only order and vehicle data lose a fixed number of characters that older
                    // peers cannot take. Other references keep 823 content characters with no
                    // trailing blanks.
                    if (isOrderService)
                    {
                        delta = 14; // length of additional fields in A.1.5
                        size -= delta;
                    }
                    else if (isVehicleService)
                    {
                        delta = 33; // length of additional fields in A.1.6
                        size -= delta;
                    }
                }
            }
            else if (context.Version == "01.50")
            {
                if (data.Length != 0 && data.Length < 823)
                {
                    s_Logger.Error($"{context} Blow up 01.50 data from {data.Length} to 823");
                    delta = 823 - data.Length;
                }
                else if (data.Length >= 823)
                {
                    s_Logger.Debug($"{context} Shrink data from {data.Length} to 01.50: 823");
                    size = 823;
                    if (isOrderService)
                    {
                        delta = 177; // A.1.5
                        size -= delta;
                    }
                    else if (isVehicleService)
                    {
                        delta = 137; // A.1.6
                        size -= delta;
                    }
                }
            }
            else if (data.Length >= 823)
            {
                size = 823;
                s_Logger.Error($"{context} Shrink data size from {data.Length} to 823 for protocol {context.Version}");
            }
        }

        WriteString(stream, (size + delta).ToAwnString(), 4, encoding);

        if (data.Data != null)
        {
            // Zero-length data writes no content, but the length field and any blank filler are
            // still written.
            if (data.Length > 0)
            {
                // here we ignore the delta, as we won't replace/replenish the missing data, but
                // fill it up with spaces
                if (isOrderService)
                {
                    WriteOrderSlices(stream, data.Data, size, encoding);
                }
                else if (isVehicleService)
                {
                    WriteVehicleSlices(stream, data.Data, size, encoding);
                }
                else
                {
                    WriteString(stream, data.Data, size, encoding);
                }

                s_Logger.Trace($"{context} Final serialized data size {size}, delta {delta}");
            }
        }

        // The filler brings the body up to the announced length; string.Empty.PadLeft(delta) is
        // delta spaces.
        if (delta > 0)
        {
            WriteString(stream, string.Empty.PadLeft(delta), delta, encoding);
        }
    }

    /// <summary>
    /// Example for 01.75: a 1000-character order body gives size 809 and delta 14. The length field
    /// is 823, then 809 characters are written through the order slices, then 14 spaces. A
    /// 500-character body gives delta 323, so 500 characters and 323 spaces are written. On 02.00
    /// or 03.00 the body is written at its full length.
    /// </summary>
    private static void SerializePatchedDataSize(IDataTransferObject data, Stream stream, IServiceContext context)
    {
        var encoding = context.Encoding;

        string? contentData = data.Data;
        int originalLength = contentData.Length;
        int size = originalLength;
        int delta = 0;
        bool isOrderService = data.ReferenceId == ReferenceId.Appli;
        bool isVehicleService = data.ReferenceId == ReferenceId.Appli2;

        // A mismatch between the declared length and the actual string is only logged; sizing
        // always uses the string length.
        if (originalLength != data.DataLength)
        {
            s_Logger.Error($"{context} DTO DataLength {data.DataLength} does not match content as string length {originalLength}");
        }

        if (context.Version != "03.00" && context.Version != "02.00")
        {
            if (context.Version == "01.75")
            {
                if (originalLength != 0 && originalLength < 823)
                {
                    s_Logger.Error($"{context} Blow up dto size from {originalLength} to 823");
                    delta = 823 - originalLength;
                }
                else if (originalLength >= 823)
                {
                    // if order service in version 01.75 increase by difference of
                    // A.1.5 (A.2.4 for 03.00) to A.1.5 (A.2.4 for 01.75)
                    // if vehicle service in version 01.75 increase by difference of
                    // A.1.6 (A.2.5 for 03.00) to see 4.c.2.9.6a for an example.
                    s_Logger.Debug($"{context} Shrink dto size from {originalLength} to 823");
                    size = 823;
                    if (isOrderService)
                    {
                        delta = 14; // A.1.5
                        size -= delta;
                    }
                    else if (isVehicleService)
                    {
                        delta = 33; // A.1.6
                        size -= delta;
                    }
                }
            }
            else if (context.Version == "01.50")
            {
                if (originalLength != 0 && originalLength < 823)
                {
                    s_Logger.Error($"{context} Blow up dto size from {originalLength} to 823");
                    delta = 823 - originalLength;
                }
                else if (originalLength >= 823)
                {
                    // if order service in version 01.50 increase by difference of
                    // A.1.5 (A.2.4 for 03.00) to A.1.5 (A.2.4 for 01.50)
                    // if vehicle service in version 01.50 increase by difference of
                    // A.1.6 (A.2.5 for 03.00) to see 4.c.2.9.6a for an example.
                    s_Logger.Debug($"{context} Shrink dto size from {originalLength} to 823");
                    // For 01.50 the cut is larger: order content shrinks to 646 characters and
                    // vehicle content to 686, and the rest of the 823 is filled with spaces.
                    size = 823;
                    if (isOrderService)
                    {
                        delta = 177; // A.1.5 un A.2.4
                        size -= delta;
                    }
                    else if (isVehicleService)
                    {
                        delta = 137; // A.1.6 un A.2.5
                        size -= delta;
                    }
                }
            }
            else if (originalLength >= 823)
            {
                size = 823;
                if (!string.IsNullOrEmpty(data.Data))
                {
                    s_Logger.Error($"{context} Shrink dto size from {data.Data.Length} to 823 for protocol {context.Version}");
                }
            }
        }

        WriteString(stream, (size + delta).ToAwnString(), 4, encoding);

        // Unlike the record overload, this checks size rather than the original length. Size is
        // zero only when the content is empty, so the two checks agree.
        if (size > 0)
        {
            // here we ignore the delta, as we won't replace/replenish the missing data, but
            // fill it up with spaces
            if (isOrderService)
            {
                WriteOrderSlices(stream, contentData, size, encoding);
            }
            else if (isVehicleService)
            {
                WriteVehicleSlices(stream, contentData, size, encoding);
            }
            else
            {
                WriteString(stream, contentData, size, encoding);
            }

            s_Logger.Debug($"{context} Final dto size {size}, delta {delta}");
        }

        if (delta > 0)
        {
            WriteString(stream, string.Empty.PadLeft(delta), delta, encoding);
        }
    }

    /// <summary>
    /// A ready body is one repeat character plus a 14-character point in time.
    /// </summary>
    private static void SerializeReady(IMilanixReady ready, Stream stream, Encoding encoding)
    {
        // repeat
        WriteString(stream, ready.Repeat.ToAwnString(), 1, encoding);
        WriteString(stream, ready.SincePointInTime.ToAwnString(), 14, encoding);
    }

    /// <summary>
    /// Writes the 71-character reference block (1+10+10+15+25+10) that comes after the operation
    /// code in a data body.
    /// </summary>
    private static void SerializeReference(IMilanixReference reference, Stream stream, Encoding encoding)
    {
        WriteString(stream, reference.Id.ToAwnString(), 1, encoding);
        WriteString(stream, reference.KbaNumber, 10, encoding);
        WriteString(stream, reference.CustomerNumber, 10, encoding);
        WriteString(stream, reference.LicensePlate, 15, encoding);
        WriteString(stream, reference.IdentificationNumber, 25, encoding);
        WriteString(stream, reference.OrderNumber, 10, encoding);
    }

    private static void SerializeSendData(IMilanixData data, Stream stream, IServiceContext context)
    {
        var encoding = context.Encoding;

        WriteString(stream, data.Operation.ToAwnString(), 1, encoding);
        SerializeReference(data.Reference, stream, encoding);

        // Position
        if (data.Position == -1)
        {
            WriteString(stream, "    ", 4, encoding);
        }
        else if (data.Position == -2)
        {
            WriteString(stream, "****", 4, encoding);
        }
        else
        {
            WriteString(stream, data.Position.ToAwnString(), 4, encoding);
        }

        // result
        WriteString(stream, data.Result, 80, encoding);

        // dataType
        WriteString(stream, data.DataType.ToAwnString(), 1, encoding);

        // Blob data is registered for chunking only when the type is a blob type and bytes exist.
        // The inline Length and Data are still written, so the frame carries both the inline part
        // and the announcement of chunks to follow.
        if (data.DataType.IsBlob() && data.BlobData != null)
        {
            context.SendBlobBuffer = data.BlobData;
            context.SendBlobBytesStillToTransmit = data.BlobData.Length;
            // The destination is copied from the header so that each chunk frame built later by
            // SerializeNextBlob is addressed the same way.
            context.SendBlobDId = data.Header.DId;
            context.SendBlobDLoc = data.Header.DLoc;

            WriteString(stream, data.Length.ToAwnString(), 4, encoding);

            if (data.Data != null)
            {
                if (data.Length > 0)
                {
                    WriteString(stream, data.Data, data.Length, encoding);
                }
            }
        }
        else
        {
            // A blob type with null BlobData falls through to this branch and is treated like
            // normal data.
            if (ServiceExtensions.IsCustomerService(data.Header.DId) && !string.IsNullOrEmpty(data.Data))
            {
                SerializePatchedDataSize(data, stream, context);
            }
            else
            {
                // default case
                WriteString(stream, data.Length.ToAwnString(), 4, encoding);

                if (data.Data != null)
                {
                    if (data.Length > 0)
                    {
                        WriteString(stream, data.Data, data.Length, encoding);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes order content field by field. The widths add up to 1847, and the running totals reach
    /// 809 after 48 fields and 646 after 35. These are the 01.75 and 01.50 sizes, so a cut body
    /// ends exactly on a field boundary.
    /// </summary>
    private static void WriteOrderSlices(Stream stream, string data, int numberOfChar, Encoding encoding)
    {
        int[] slices =
        [
            10, 30, 30, 30, 9, 30, 20, 20, 80, 10,
            10, 10, 14, 14, 14, 14, 10, 10, 79, 1,
            10, 10, 15, 25, 10, 20, 40, 10, 14, 1,
            1, 14, 8, 8, 15, 50, 6, 18, 30, 3,
            4, 4, 6, 3, 1, 13, 10, 15, 22, 18,
            40, 10, 10, 30, 30, 20, 20, 100, 100, 20,
            40, 40, 40, 40, 40, 418
        ];

        WriteSlices(stream, data, numberOfChar, encoding, slices);
    }

    /// <summary>
    /// Each slice is padded or cut by WriteString on its own, so one multi-byte character can
    /// shorten only the field it sits in. Example: with 25 characters of data and 25 requested, the
    /// first slice writes 10, the second is cut to 15, and the loop stops at 25.
    /// </summary>
    private static void WriteSlices(Stream stream, string data, int numberOfChar, Encoding encoding, int[] slices)
    {
        // we may only serialize as many characters as the set tells us
        // and never more than available in data
        int index = 0;
        int length = 0;
        do
        {
            int sliceLength = slices[index];
            // A slice is clipped only at the end of data, not at numberOfChar. The loop stops once
            // the running total reaches numberOfChar or the table runs out.
            if (length + sliceLength > data.Length)
            {
                sliceLength = data.Length - length;
            }

            string input = data.Substring(length, sliceLength);
            WriteString(stream, input, sliceLength, encoding);

            length += sliceLength;
            index++;
        }
        while (length < numberOfChar && index < slices.Length);

        // The running total differs from the request when data is shorter than numberOfChar, or
        // when a slice crosses the requested count; either case is logged as a warning.
        if (length != numberOfChar)
        {
            s_Logger.Warn($"WriteSlices: total {length}, numberOfChar {numberOfChar}");
        }
    }

    /// <summary>
    /// Writes exactly numberOfChar characters' worth of bytes: one byte per character for
    /// single-unit encodings, two for the UTF-16 encodings. Null becomes all spaces, longer text is
    /// cut, and shorter text is padded with spaces on the right.
    /// </summary>
    private static void WriteString(Stream stream, string? data, int numberOfChar, Encoding encoding)
    {
        if (data == null)
        {
            data = string.Empty.PadLeft(numberOfChar);
        }
        else
        {
            if (data.Length > numberOfChar)
            {
                data = data.Substring(0, numberOfChar);
            }

            if (data.Length < numberOfChar)
            {
                data = data.PadRight(numberOfChar);
            }
        }

        int charSize = encoding.Equals(Encoding.Unicode) || encoding.Equals(Encoding.BigEndianUnicode) ? 2 : 1;
        int destinationSize = numberOfChar * charSize;
        // For UTF-8, characters outside ASCII take more than one byte, so a padded string can
        // still be larger than its byte budget.
        int byteCount = encoding.GetByteCount(data);

        // shrink size
        while (byteCount > destinationSize)
        {
            // Characters are dropped from the end until the text fits. Example: in UTF-8, "ab€" in
            // a 3-character field is 5 bytes, so "€" is removed, leaving 2 bytes.
            data = data.Remove(data.Length - 1);
            byteCount = encoding.GetByteCount(data);
        }

        // add space
        byte[] buffer = encoding.GetBytes(data);
        stream.Write(buffer, 0, buffer.Length);

        // Whatever trimming took away is filled with encoded spaces. In the "ab€" example one
        // space is added, so the field is again exactly 3 bytes and the offsets of later fields
        // stay put.
        while (byteCount < destinationSize)
        {
            s_Logger.Warn($"byteCount < destinationSize: {byteCount} < {destinationSize}");
            byte[] buf = encoding.GetBytes(" ");
            stream.Write(buf, 0, buf.Length);
            byteCount += buf.Length;
        }
    }

    /// <summary>
    /// Writes vehicle content field by field. The widths add up to 1847, and the running totals
    /// reach 790 after 49 fields and 686 after 32. These match the 01.75 and 01.50 sizes set in
    /// SerializePatchedDataSize.
    /// </summary>
    private static void WriteVehicleSlices(Stream stream, string data, int numberOfChar, Encoding encoding)
    {
        int[] slices =
        [
            15, 25, 10, 20, 40, 10, 14, 6, 4, 1,
            1, 1, 6, 18, 15, 10, 14, 14, 4, 4,
            6, 4, 1, 1, 1, 1, 1, 1, 4, 4,
            80, 350, 3, 4, 4, 6, 3, 30, 1, 6,
            6, 6, 1, 4, 1, 20, 4, 4, 1, 18,
            10, 20, 10, 20, 10, 20, 40, 20, 30, 859
        ];

        WriteSlices(stream, data, numberOfChar, encoding, slices);
    }
}
