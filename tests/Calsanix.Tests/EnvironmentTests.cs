/*
 * Checks two things: the runtime version that Environment reports equals the version of the
 * assembly declaring it, and IsPrivateIP accepts the 10/8, 172.16/12 and 192.168/16 blocks while
 * rejecting a public address.
 */
using System.Net;
using Xunit;

namespace Calsanix.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void CalsanixRuntimeVersion_IsTheBuiltAssemblysVersion()
        {
            Assert.Equal(typeof(Environment).Assembly.GetName().Version, Environment.CalsanixRuntimeVersion);
        }

        [Fact]
        public void IsPrivateIP_FollowsThePrivateRanges()
        {
            Assert.True(Environment.IsPrivateIP(IPAddress.Parse("10.20.30.40")));
            Assert.True(Environment.IsPrivateIP(IPAddress.Parse("172.16.0.1")));
            Assert.True(Environment.IsPrivateIP(IPAddress.Parse("172.31.255.254")));
            // 172.15 and 172.32 sit one step outside the 172.16–172.31 range on each side, so
            // together they pin both bounds.
            Assert.False(Environment.IsPrivateIP(IPAddress.Parse("172.15.0.1")));
            Assert.False(Environment.IsPrivateIP(IPAddress.Parse("172.32.0.1")));
            Assert.True(Environment.IsPrivateIP(IPAddress.Parse("192.168.1.1")));
            Assert.False(Environment.IsPrivateIP(IPAddress.Parse("8.8.8.8")));
        }
    }
}
