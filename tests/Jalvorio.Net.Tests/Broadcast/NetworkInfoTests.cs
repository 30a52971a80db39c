namespace Jalvorio.Net.Tests.Broadcast;

using System.Net;
using Xunit;

public class NetworkInfoTests
{
    private readonly NetworkInfo.NetworkInfo m_Info = new();

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::ffff:127.0.0.1", true)] // IPv4-mapped IPv6 form
    [InlineData("203.0.113.9", false)]
    [InlineData("::ffff:203.0.113.9", false)]
    public void IsLocalIPKnowsLoopbackAlsoMappedToIPv6(string address, bool local) =>
        Assert.Equal(local, m_Info.IsLocalIP(IPAddress.Parse(address)));

    [Fact]
    public void OwnAddressesAreLocalAndOnlyALowerAddressWins()
    {
        foreach (IPAddress own in m_Info.NetworkAddresses)
        {
            // Own addresses are tested in their IPv4-mapped IPv6 form too.
            Assert.True(m_Info.IsLocalIP(own.MapToIPv6()));
            Assert.False(m_Info.WinsOverOwnIp(own));
        }
        Assert.True(m_Info.WinsOverOwnIp(IPAddress.Parse("0.0.0.1")));
    }
}
