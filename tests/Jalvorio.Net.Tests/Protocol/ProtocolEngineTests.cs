namespace Jalvorio.Net.Tests.Protocol;

using System.Text;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Interfaces.Logic;
using Jalvorio.Net.ProtocolEngine;
using Jalvorio.Net.SimpleConfig;
using Xunit;

// Telegrams built by hand from the wire format (notes/domain-protocol.md §5), decoded the way MilanixPortal reads them.
public class ProtocolEngineTests
{
    /// <summary>
    /// Version (5), DId (10), DLoc (10) and timestamp yyyyMMddHHmmss (14); with the kind character
    /// the header ends at offset 40, where each body begins.
    /// </summary>
    internal const string Head = "01.75ACME0TOOL1WORKSHOP0120250101120000";
    /// <summary>
    /// The last five characters are the code page field, left blank here; offset 40 holds action,
    /// prio and both qualities, "C511".
    /// </summary>
    internal static readonly string Login = "L" + Head + "C511" + new string(' ', 20) + "1" + new string(' ', 14) + "hand-crafted test login".PadRight(75) + "     ";
    /// <summary>
    /// Offsets: 40 operation, 41 reference id, 62 plate, 112 position, 116 result, 196 data type,
    /// 197 length in characters, 201 data; "Hällo wörld" is 11 characters, 22 bytes in 1200.
    /// </summary>
    internal static readonly string Data = "S" + Head + "I3" + new string(' ', 20) + "M-AB 1234".PadRight(15) + new string(' ', 35) + "0007" + "ok".PadRight(80) + "D" + "0011" + "Hällo wörld";
    /// <summary>
    /// Offset 40 is the repeat kind, then the 14-digit point in time.
    /// </summary>
    internal static readonly string Ready = "R" + Head + "2" + "20241231235959";
    /// <summary>
    /// Number at 40, severity at 44, 80 characters of text: 125 characters in all.
    /// </summary>
    internal static readonly string Message = "E" + Head + "0006" + "E" + "invalid operation".PadRight(80);
    /// <summary>
    /// Sequence at 40, byte count at 41; the raw payload follows.
    /// </summary>
    internal static readonly string Blob = "B" + Head + "L" + "0005";
    /// <summary>
    /// The payload is appended as bytes and not encoded, so it must come back byte for byte.
    /// </summary>
    internal static readonly byte[] Payload = [0, 1, 0x41, 0xFF, 0x80];

    internal static IProtocolEngine Engine() => new ProtocolEngineFactory().GetProtocolEngine(new MilanixDomainFactory(), new SimpleRuntimeSettings());

    /// <summary>
    /// The telegram text is encoded in the code page, two bytes a character in 1200; raw bytes are
    /// added unchanged.
    /// </summary>
    internal static byte[] Bytes(string telegram, int codePage, byte[]? raw = null) =>
        Encoding.GetEncoding(codePage).GetBytes(telegram).Concat(raw ?? []).ToArray();

    // reads as MilanixPortal does: NumberOfBytesToRead more bytes, then Decode over all bytes so far, until it returns 0
    internal static IMilanixBase? Read(IProtocolEngine engine, byte[] buffer, Action<int, int>? receive = null)
    {
        // Without receive the whole telegram is already in buffer; the length check stops the loop
        // if the engine keeps asking.
        int total = 0, next;
        do
        {
            var wanted = engine.NumberOfBytesToRead;
            receive?.Invoke(total, wanted);
            total += wanted;
            next = engine.Decode(buffer, total);
        } while (next != 0 && total < buffer.Length);
        return engine.DecodedObject;
    }

    private static T Decode<T>(string telegram, int codePage, byte[]? raw = null) where T : class, IMilanixBase
    {
        var engine = Engine();
        var decoded = Assert.IsAssignableFrom<T>(Read(engine, Bytes(telegram, codePage, raw)));
        Assert.Equal(ProtocolError.None, engine.LastFatalError);
        // No code page is given to the engine, so it finds the encoding from the bytes.
        Assert.Equal(codePage == 1200 ? 2 : 1, engine.CharSize);
        Assert.Equal(codePage, engine.Encoding.CodePage);
        Assert.Equal(("ACME0TOOL1", "WORKSHOP01", "01.75"), (decoded.Header.DId, decoded.Header.DLoc, decoded.Header.Version));
        Assert.Equal(new DateTime(2025, 1, 1, 12, 0, 0), decoded.Header.TimeStamp);
        return decoded;
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void DecodesLogin(int codePage)
    {
        var login = Decode<IMilanixLogin>(Login, codePage);
        Assert.Equal((LoginAction.Connect, 5, (OutputQuality)1, (InputQuality)1, RepeatInfo.OutStanding),
            (login.Action, login.Prio, login.OutputQuality, login.InputQuality, login.Repeat));
        Assert.Equal(1, login.SincePointInTime.Ticks);
        Assert.Equal("hand-crafted test login", login.Info.Trim());
        Assert.Equal(HeaderId.Login, login.Header.Id);
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void DecodesData(int codePage)
    {
        var data = Decode<IMilanixData>(Data, codePage);
        Assert.Equal((Operation.Insert, ReferenceId.LicensePlate, 7, DataType.Data, 11), (data.Operation, data.Reference.Id, data.Position, data.DataType, data.Length));
        Assert.Equal(("M-AB 1234", "ok", "Hällo wörld"), (data.Reference.LicensePlate.Trim(), data.Result.Trim(), data.Data));
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void DecodesReady(int codePage)
    {
        var ready = Decode<IMilanixReady>(Ready, codePage);
        Assert.Equal(RepeatInfo.SincePointInTime, ready.Repeat);
        Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 59), ready.SincePointInTime);
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void DecodesMessage(int codePage)
    {
        var message = Decode<IMilanixMessage>(Message, codePage);
        Assert.Equal((6, MessageSeverity.Error, "invalid operation"), (message.Number, message.Severity, message.Message.Trim()));
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void DecodesBlobHeaderAndRawPayload(int codePage)
    {
        var blob = Decode<IMilanixBlob>(Blob, codePage, Payload);
        Assert.Equal(BlobSequence.Last, blob.Sequence);
        Assert.Equal(Payload, blob.Data);
    }

    [Fact]
    public void DataTelegramAnnouncingABlobIsAccepted()
    {
        // Keeps everything before the data type at 196 and announces a blob of length 0 with no
        // data after it.
        var data = Decode<IMilanixData>(Data[..196] + "F0000", 1252);
        Assert.Equal((DataType.Blob, 0), (data.DataType, data.Length));
    }

    [Fact]
    public void LoginNamingTheNonUnicodeCodePageSetsAUnicodeEngineBackToIt()
    {
        var engine = Engine();
        // Version 02.00 in place of 01.75, the body without its blank code page field, then "1252
        // " in that field; the whole login is sent in 1200.
        var login = "L02.00" + Head[5..] + Login[40..^5] + "1252 ";
        Assert.IsAssignableFrom<IMilanixLogin>(Read(engine, Bytes(login, 1200)));
        Assert.Equal((1252, 1), (engine.Encoding.CodePage, engine.CharSize));
        engine.Reset();
        // After Reset the engine keeps 1252, so a 1252 Ready decodes.
        var ready = Assert.IsAssignableFrom<IMilanixReady>(Read(engine, Bytes(Ready, 1252)));
        Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 59), ready.SincePointInTime);
    }

    /// <summary>
    /// Offsets: 1 version, 26 timestamp, 40 and 41 the first body fields, 197 the data length, 41
    /// the blob length.
    /// </summary>
    [Theory]
    [InlineData('S', 0, "X", EngineState.Error, ProtocolError.HeaderIdNotCorrect)] // the header keeps 'S', the data state then fails
    [InlineData('L', 1, "01.99", EngineState.Error, ProtocolError.VersionNotCorrect)]
    [InlineData('S', 26, "20251399", EngineState.Error, ProtocolError.TimeStampNotCorrect)]
    [InlineData('R', 26, "2025010112006x", EngineState.Error, ProtocolError.TimeStampNotCorrect)]
    [InlineData('S', 40, "Z", EngineState.Error, ProtocolError.MilanixOperation)]
    [InlineData('S', 41, "Z", EngineState.Error, ProtocolError.MilanixReferenceId)]
    [InlineData('R', 40, "x", EngineState.Error, ProtocolError.MilanixReadyRepeat)]
    [InlineData('E', 44, "X", EngineState.Message, ProtocolError.MilanixMessageSeverity)] // decoded, error only counted
    [InlineData('E', 40, "00x6", EngineState.Message, ProtocolError.MilanixMessageNumber)]
    [InlineData('S', 197, "abcd", EngineState.ExpectingData, ProtocolError.None)] // ToInt(false): read as length 0
    [InlineData('B', 41, "abcd", EngineState.ExpectingBlob, ProtocolError.None)]
    public void ErrorPathsEndInTheStateAndErrorTheCodeGives(char kind, int offset, string patch, EngineState state, ProtocolError error)
    {
        var telegram = new[] { Login, Data, Ready, Message, Blob }.Single(t => t[0] == kind);
        // The patch overwrites in place, so the telegram keeps its length.
        telegram = telegram[..offset] + patch + telegram[(offset + patch.Length)..];
        var engine = Engine();
        // A blob telegram needs its five payload bytes to be complete.
        var decoded = Read(engine, Bytes(telegram, 1252, kind == 'B' ? Payload : null));
        Assert.Equal((state, error), (engine.State, engine.LastFatalError));
        // The error count rises exactly when an error is expected; only the Error state leaves no
        // decoded object.
        Assert.Equal(error != ProtocolError.None, engine.ErrorCount > 0);
        Assert.Equal(state == EngineState.Error, decoded is null);
    }
}
