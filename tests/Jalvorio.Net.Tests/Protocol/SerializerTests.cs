namespace Jalvorio.Net.Tests.Protocol;

using System.Text;
using Jalvorio.Net.DataTransferObjects;
using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Enums;
using Jalvorio.Net.Serializer;
using Xunit;
using static ProtocolEngineTests;

// What the server writes (Serializer) decodes back to the same values (ProtocolEngineReference).
public class SerializerTests
{
    /// <summary>
    /// Whole seconds, as the wire timestamp has no finer part.
    /// </summary>
    private static readonly DateTime s_Stamp = new(2025, 1, 1, 12, 5, 0);
    private readonly MilanixDomainFactory m_Factory = new();
    private readonly Serializer m_Serializer = new();

    /// <summary>
    /// The serializer writes in the context's encoding and version.
    /// </summary>
    internal static IServiceContext Context(int codePage, string version = "01.75")
    {
        var context = new TransferFactory().GetServiceContextObject(ServiceType.CustomerService);
        context.Encoding = Encoding.GetEncoding(codePage);
        context.Version = version;
        return context;
    }

    internal static IDataTransferObject Dto(string data, DataType type = DataType.Data, byte[]? blob = null, string version = "01.75")
    {
        var dto = new TransferFactory().GetDataTransferObject();
        (dto.Version, dto.DId, dto.DLoc, dto.TimeStamp, dto.Operation, dto.ReferenceId) = (version, "ACME0TOOL1", "WORKSHOP01", s_Stamp, Operation.Insert, ReferenceId.LicensePlate);
        (dto.VehicleRegistration, dto.Position, dto.Result, dto.DataType, dto.Data, dto.DataLength, dto.BlobData) = ("M-AB 1234", 7, "ok", type, data, data.Length, blob!);
        return dto;
    }

    private static void AssertData(IMilanixData? decoded, string data, DataType type = DataType.Data)
    {
        Assert.NotNull(decoded);
        Assert.Equal(("ACME0TOOL1", "WORKSHOP01", s_Stamp), (decoded.Header.DId, decoded.Header.DLoc, decoded.Header.TimeStamp));
        Assert.Equal((Operation.Insert, ReferenceId.LicensePlate, "M-AB 1234", 7, "ok"),
            (decoded.Operation, decoded.Reference.Id, decoded.Reference.LicensePlate.Trim(), decoded.Position, decoded.Result.Trim()));
        // A blob announcement carries no data text, so null counts as empty.
        Assert.Equal((type, data.Length, data), (decoded.DataType, decoded.Length, decoded.Data ?? ""));
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void DataFromADomainObjectAndFromADtoDecodesToTheSameValues(int codePage)
    {
        var context = Context(codePage);
        var data = m_Factory.GetData();
        (data.Header.DId, data.Header.DLoc, data.Header.TimeStamp, data.Operation, data.Position, data.Result) = ("ACME0TOOL1", "WORKSHOP01", s_Stamp, Operation.Insert, 7, "ok");
        (data.Reference.Id, data.Reference.LicensePlate, data.Data) = (ReferenceId.LicensePlate, "M-AB 1234", "Hällo wörld");
        m_Serializer.Serialize(data, context);
        // SendBuffer holds the whole telegram, so Read needs no receive callback.
        AssertData(Read(Engine(), context.SendBuffer!) as IMilanixData, "Hällo wörld");

        m_Serializer.Serialize(Dto("Grüße aus der Werkstatt"), context);
        AssertData(Read(Engine(), context.SendBuffer!) as IMilanixData, "Grüße aus der Werkstatt");
    }

    // data longer than the frame holds: the length field gives what is written, so the frame decodes
    [Theory, InlineData("01.75", 900, 823), InlineData("02.00", 1900, 1847)]
    public void DataLongerThanTheFrameAnnouncesTheLengthSent(string version, int length, int sent)
    {
        // 01.75 frames hold 1024 bytes and 02.00 frames 2048; less the 201-byte header that leaves
        // 823 and 1847 data bytes in 1252.
        var context = Context(1252, version);
        var data = new string('x', length);
        m_Serializer.Serialize(Dto(data, version: version), context);

        Assert.Equal(201 + sent, context.SendBuffer!.Length);
        AssertData(Read(Engine(), context.SendBuffer) as IMilanixData, data[..sent]);
    }

    [Theory, InlineData(1252), InlineData(1200)]
    public void ValidatorMessageDecodesToTheSameValues(int codePage)
    {
        var context = Context(codePage);
        var message = m_Factory.GetMessage(6, MessageSeverity.EndOfMessage);
        (message.Header.DId, message.Header.DLoc, message.Header.TimeStamp) = ("ACME0TOOL1", "WORKSHOP01", s_Stamp);
        m_Serializer.Serialize(message, context);

        // 125 characters, doubled in 1200.
        Assert.Equal(125 * (codePage == 1200 ? 2 : 1), context.SendBuffer!.Length);
        var decoded = Assert.IsAssignableFrom<IMilanixMessage>(Read(Engine(), context.SendBuffer));
        // Message 6, made with EndOfMessage, decodes with severity Error.
        Assert.Equal((6, MessageSeverity.Error, message.Message), (decoded.Number, decoded.Severity, decoded.Message.Trim()));
        Assert.Equal(("ACME0TOOL1", "WORKSHOP01", s_Stamp), (decoded.Header.DId, decoded.Header.DLoc, decoded.Header.TimeStamp));
    }

    /// <summary>
    /// A blob frame header is 45 characters: 979 + 45 = 1024, 2003 + 45 = 2048, and in 1200 4006 +
    /// 90 = 4096.
    /// </summary>
    [Theory]
    [InlineData("01.75", 1252, 979)]
    [InlineData("02.00", 1252, 2003)]
    [InlineData("02.00", 1200, 4006)]
    public void BlobIsAnnouncedThenSentInChunksThatReassemble(string version, int codePage, int chunk)
    {
        // Two full chunks plus 123 bytes, so the sequence is More, More, Last.
        var payload = new byte[2 * chunk + 123];
        // A fixed seed keeps the payload the same on every run.
        new Random(4).NextBytes(payload);
        var context = Context(codePage, version);
        var engine = Engine();

        m_Serializer.Serialize(Dto("", DataType.Blob, payload, version), context);
        AssertData(Read(engine, context.SendBuffer!) as IMilanixData, "", DataType.Blob);
        Assert.Equal(ProtocolError.None, engine.LastFatalError);

        var received = new List<byte>();
        var sequences = new List<BlobSequence>();
        // SendBlobBuffer is cleared once the last chunk is serialized.
        while (context.SendBlobBuffer != null)
        {
            // The engine is reused so it keeps the encoding found in the announcement.
            engine.Reset();
            m_Serializer.SerializeNextBlob(context);
            Assert.True(context.SendBuffer!.Length <= 4096);
            var blob = Assert.IsAssignableFrom<IMilanixBlob>(Read(engine, context.SendBuffer));
            Assert.Equal(("ACME0TOOL1", "WORKSHOP01"), (blob.Header.DId, blob.Header.DLoc));
            received.AddRange(blob.Data!);
            sequences.Add(blob.Sequence);
        }

        Assert.Equal(payload, received);
        Assert.Equal([BlobSequence.More, BlobSequence.More, BlobSequence.Last], sequences);
    }
}
