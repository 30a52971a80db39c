namespace Jalvorio.Net.Tests.Interfaces;

using Jalvorio.Net.Infrastructure;
using Jalvorio.Net.Interfaces.Enums;
using Xunit;

public class ExtensionTests
{
    [Fact]
    public void ToDateTimeReadsBlanksStarsAndStamps()
    {
        // A blank stamp reads as 1 tick and a stamp of stars as 0 ticks, so the two can be told
        // apart from each other and from a real time.
        Assert.Equal(1, "              ".ToDateTime().Ticks);
        Assert.Equal(0, "**************".ToDateTime().Ticks);
        Assert.Equal(new DateTime(2026, 12, 10, 22, 30, 5), "20261210223005".ToDateTime());
        Assert.Throws<FormatException>(() => "2026121022300X".ToDateTime());
    }

    [Fact]
    public void ToIntReadsBlanksStarsAndNumbers()
    {
        // Blanks read as -1 and stars as -2; a malformed number reads as 0 unless true is passed,
        // in which case it throws.
        Assert.Equal(-1, "    ".ToInt());
        Assert.Equal(-2, "****".ToInt());
        Assert.Equal(42, "0042".ToInt(true));
        Assert.Equal(0, "00x2".ToInt());
        Assert.Throws<FormatException>(() => "00x2".ToInt(true));
    }

    /// <summary>
    /// Only these DIds map to special services; any other DId is a customer service.
    /// </summary>
    [Theory]
    [InlineData("NETMNKTM2M", ServiceType.M2MKeyTransmission)]
    [InlineData("NETMNPRKEY", ServiceType.PrivateKey)]
    [InlineData("NETMNLOCTR", ServiceType.LocationTrigger)]
    [InlineData("ABCDE00000", ServiceType.CustomerService)]
    public void GetServiceTypeKnowsTheSpecialDIds(string did, ServiceType expected)
    {
        Assert.Equal(expected, did.GetServiceType());
    }
}
