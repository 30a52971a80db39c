namespace Jalvorio.Net.Tests.Interfaces;

using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Enums;
using Xunit;

public class EnumWireTests
{
    /// <summary>
    /// Each case checks both directions: the wire letter read into the enum, and the enum written
    /// back to the same letter.
    /// </summary>
    [Theory]
    [InlineData("L", HeaderId.Login)]
    [InlineData("S", HeaderId.Data)]
    [InlineData("R", HeaderId.Ready)]
    [InlineData("E", HeaderId.Message)]
    [InlineData("B", HeaderId.BlockStream)]
    public void HeaderIdRoundTrips(string wire, HeaderId id) => RoundTrip(wire, id, wire.ToHeaderId(), id.ToAwnString());

    [Theory]
    [InlineData("C", LoginAction.Connect)]
    [InlineData("D", LoginAction.Logout)]
    [InlineData("I", LoginAction.Hello)]
    [InlineData("Q", LoginAction.QueryAllConfig)]
    [InlineData("V", LoginAction.QueryActiveConfig)]
    public void LoginActionRoundTrips(string wire, LoginAction action) => RoundTrip(wire, action, wire.ToLoginAction(), action.ToAwnString());

    [Theory]
    [InlineData("D", Operation.Delete)]
    [InlineData("I", Operation.Insert)]
    [InlineData("U", Operation.Update)]
    [InlineData("E", Operation.Entry)]
    [InlineData("Q", Operation.Query)]
    public void OperationRoundTrips(string wire, Operation operation) => RoundTrip(wire, operation, wire.ToOperation(), operation.ToAwnString());

    [Theory]
    [InlineData("0", ReferenceId.Zero)]
    [InlineData("1", ReferenceId.Kba)]
    [InlineData("2", ReferenceId.CustomerNumber)]
    [InlineData("3", ReferenceId.LicensePlate)]
    [InlineData("4", ReferenceId.Fgst)]
    [InlineData("5", ReferenceId.OrderNumber)]
    [InlineData("M", ReferenceId.Msgnr)]
    [InlineData("K", ReferenceId.Reference)]
    public void ReferenceIdRoundTrips(string wire, ReferenceId reference) => RoundTrip(wire, reference, wire.ToReferenceId(), reference.ToAwnString());

    [Theory]
    [InlineData("M", MessageSeverity.Message)]
    [InlineData("W", MessageSeverity.Warning)]
    [InlineData("E", MessageSeverity.Error)]
    [InlineData("F", MessageSeverity.Fatal)]
    public void SeverityRoundTrips(string wire, MessageSeverity severity) => RoundTrip(wire, severity, wire.ToSeverity(), severity.ToAwnString());

    /// <summary>
    /// The data type and the blob sequence are paired in one case, but each pair is checked on its
    /// own.
    /// </summary>
    [Theory]
    [InlineData("D", DataType.Text, "M", BlobSequence.More)]
    [InlineData("F", DataType.Blob, "L", BlobSequence.End)]
    public void DataTypeAndSequenceRoundTrip(string wire, DataType type, string seq, BlobSequence sequence)
    {
        RoundTrip(wire, type, wire.ToDataType(), type.ToAwnString());
        RoundTrip(seq, sequence, seq.ToBlobSequence(), sequence.ToAwnString());
    }

    // the domain objects' setters throw for a char outside these sets (and with them every protocol engine)
    [Theory]
    [InlineData(typeof(HeaderId), "LSREB")]
    [InlineData(typeof(LoginAction), "CDIQV")]
    [InlineData(typeof(Operation), "DIUEQ")]
    [InlineData(typeof(MessageSeverity), "123456789MWEF")]
    [InlineData(typeof(ReferenceId), ReferenceIds.ValidIDs)]
    public void WireMembersLieInTheValiditySet(Type type, string valid)
    {
        // The foreach unboxes each member to int, which works only while these enums are backed by
        // int.
        foreach (int value in Enum.GetValues(type))
        {
            // Zero and values of 0x100 and up are not single wire characters and are skipped;
            // every other member must be in the set.
            Assert.True(value == 0 || value >= 0x100 || valid.Contains((char)value), $"{type.Name} {Enum.GetName(type, value)}");
        }
    }

    /// <summary>
    /// read is the parsed enum and written the string produced for it.
    /// </summary>
    private static void RoundTrip<T>(string wire, T expected, T read, string written)
    {
        Assert.Equal(expected, read);
        Assert.Equal(wire, written);
    }
}
