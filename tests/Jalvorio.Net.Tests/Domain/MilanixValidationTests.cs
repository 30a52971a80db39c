namespace Jalvorio.Net.Tests.Domain;

using Jalvorio.Net.DomainObjects;
using Jalvorio.Net.Interfaces.Enums;
using Xunit;

public class MilanixValidationTests
{
    /// <summary>
    /// A version must be in the list and exactly two digits, a dot and two digits, so "1.75" and
    /// "01.750" fail as well as "04.00".
    /// </summary>
    [Theory]
    [InlineData("01.00", true)]
    [InlineData("01.50", true)]
    [InlineData("01.75", true)]
    [InlineData("02.00", true)]
    [InlineData("03.00", true)]
    [InlineData("04.00", false)]
    [InlineData("1.75", false)]
    [InlineData("01.750", false)]
    [InlineData("00;01", false)]
    [InlineData("", false)]
    public void HeaderVersionMustBeInTheValidList(string version, bool valid)
    {
        var header = new MilanixHeader();
        if (valid)
        {
            header.Version = version;
            Assert.Equal(version, header.Version);
        }
        else Assert.Throws<ArgumentException>(() => header.Version = version);
    }

    /// <summary>
    /// Empty, all-space and over-long blank values throw for both DId and DLoc.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(" ")]
    [InlineData("          ")]
    [InlineData("            ")]
    public void BlankDIdOrDLocThrows(string blank)
    {
        Assert.Throws<ArgumentException>(() => new MilanixHeader().DId = blank);
        Assert.Throws<ArgumentException>(() => new MilanixHeader().DLoc = blank);
    }

    /// <summary>
    /// Shorter values are padded with spaces on the right to ten characters, and longer ones keep
    /// only their first ten.
    /// </summary>
    [Theory]
    [InlineData("ABC", "ABC       ")]
    [InlineData("ABCDEFGHIJ", "ABCDEFGHIJ")]
    [InlineData("ABCDEFGHIJKL", "ABCDEFGHIJ")]
    public void DIdAndDLocArePaddedOrCutToTen(string value, string expected)
    {
        var header = new MilanixHeader { DId = value, DLoc = value };
        Assert.Equal(expected, header.DId);
        Assert.Equal(expected, header.DLoc);
    }

    // each char-coded field takes exactly the chars of its validity string
    [Theory]
    [InlineData("Header.Id", "LSREB", "\0XAls")]
    [InlineData("Login.Action", "CDIQV", "\0XALc")]
    [InlineData("Data.Operation", "DIUEQ", "\0XASd")]
    [InlineData("Message.Severity", "123456789MWEF", "0XAm\0")]
    [InlineData("Reference.Id", "0123459RXCVLMK", "\0678AZk")]
    public void CharFieldsTakeOnlyTheirValidityString(string field, string valid, string invalid)
    {
        // Each char goes in as its character code, so the enum members are those codes; the
        // invalid sets cover zero and lower case.
        foreach (var c in valid) Set(field, c);
        foreach (var c in invalid) Assert.Throws<ArgumentException>(() => Set(field, c));
    }

    // each numeric field takes 0..max
    [Theory]
    [InlineData("Login.InputQuality", 3)]
    [InlineData("Login.OutputQuality", 2)]
    [InlineData("Login.Prio", 9)]
    [InlineData("Login.Repeat", 2)]
    [InlineData("Ready.Repeat", 2)]
    public void NumericFieldsTakeOnlyZeroToMax(string field, int max)
    {
        // Both 0 and max are accepted; -1 and max + 1 throw.
        for (var v = 0; v <= max; v++) Set(field, v);
        Assert.Throws<ArgumentException>(() => Set(field, -1));
        Assert.Throws<ArgumentException>(() => Set(field, max + 1));
    }

    /// <summary>
    /// Both '4' and 'M' yield the identification number; ids without a field of their own yield an
    /// empty value.
    /// </summary>
    [Theory]
    [InlineData('1', "kba")]
    [InlineData('2', "customer")]
    [InlineData('3', "plate")]
    [InlineData('4', "ident")]
    [InlineData('5', "order")]
    [InlineData('M', "ident")]
    [InlineData('0', "")]
    [InlineData('R', "")]
    [InlineData('K', "")]
    public void ReferenceValueFollowsReferenceId(char id, string expected)
    {
        var reference = new MilanixReference
        {
            KbaNumber = "kba", CustomerNumber = "customer", LicensePlate = "plate",
            IdentificationNumber = "ident", OrderNumber = "order", Id = (ReferenceId)id
        };
        Assert.Equal(expected, reference.Value);
    }

    /// <summary>
    /// Each call sets a field on a new object, so one failing set leaves nothing behind for the
    /// next.
    /// </summary>
    private static void Set(string field, int value)
    {
        switch (field)
        {
            case "Header.Id": new MilanixHeader().Id = (HeaderId)value; break;
            case "Login.Action": new MilanixLogin().Action = (LoginAction)value; break;
            case "Login.InputQuality": new MilanixLogin().InputQuality = (InputQuality)value; break;
            case "Login.OutputQuality": new MilanixLogin().OutputQuality = (OutputQuality)value; break;
            case "Login.Prio": new MilanixLogin().Prio = value; break;
            case "Login.Repeat": new MilanixLogin().Repeat = (RepeatInfo)value; break;
            case "Data.Operation": new MilanixData().Operation = (Operation)value; break;
            case "Message.Severity": new MilanixMessage().Severity = (MessageSeverity)value; break;
            case "Ready.Repeat": new MilanixReady().Repeat = (RepeatInfo)value; break;
            case "Reference.Id": new MilanixReference().Id = (ReferenceId)value; break;
            // A misspelt field name in the test data fails the test instead of letting it pass
            // unchecked.
            default: throw new ArgumentOutOfRangeException(nameof(field), field, null);
        }
    }
}
