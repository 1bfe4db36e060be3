/*
 * Checks the IP segment types: a single address, an inclusive range, a subnet given by prefix
 * length or by mask, and a composite of segments. Each lists its addresses with GetAddresses and
 * answers membership with Containt. Expected lists are compared as strings in listing order, and a
 * composite lists each address only once, in the order its segments were added.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WindowsAgent.Deployment.Net;
using Xunit;

namespace WindowsAgent.Tests
{
    public class IPSegmentTests
    {
        [Fact]
        public void SegmentsListTheirAddressesAndKnowTheirMembers()
        {
            var single = new IPSegmentSingle(IPAddress.Parse("10.0.0.9"));
            var range = new IPSegmentRange(IPAddress.Parse("10.0.0.254"), IPAddress.Parse("10.0.1.1"));
            var subnet = new IPSegmentSubnet(IPAddress.Parse("192.168.1.6"), 30);

            // A subnet knows its members before it has listed them.
            Assert.True(subnet.Containt(IPAddress.Parse("192.168.1.4")));

            Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1" }, range.GetAddresses().Select(a => a.ToString()));
            Assert.Equal(new[] { "192.168.1.4", "192.168.1.5", "192.168.1.6", "192.168.1.7" }, subnet.GetAddresses().Select(a => a.ToString()));
            Assert.True(range.Containt(IPAddress.Parse("10.0.1.0")));
            Assert.False(range.Containt(IPAddress.Parse("10.0.1.2")));
            Assert.True(subnet.Containt(IPAddress.Parse("192.168.1.7")));
            Assert.False(subnet.Containt(IPAddress.Parse("192.168.1.8")));
            Assert.True(single.Containt(IPAddress.Parse("10.0.0.9")));

            var composite = new IPSegmentComposite();
            composite.Segments.Add(range);
            // This range overlaps the first one, so it adds only 10.0.1.2.
            composite.Segments.Add(new IPSegmentRange(IPAddress.Parse("10.0.1.0"), IPAddress.Parse("10.0.1.2")));
            composite.Segments.Add(single);
            // Addresses already listed by an earlier segment are not repeated.
            Assert.Equal(new[] { "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1", "10.0.1.2", "10.0.0.9" },
                composite.GetAddresses().Select(a => a.ToString()));
            Assert.True(composite.Containt(IPAddress.Parse("10.0.1.2")));
            Assert.False(composite.Containt(IPAddress.Parse("10.0.0.8")));
        }

        [Fact]
        public void SubnetGivenAsMaskAddressMatchesPrefixLength()
        {
            var byMask = new IPSegmentSubnet(IPAddress.Parse("172.16.5.130"), IPAddress.Parse("255.255.255.192"));
            var byPrefix = new IPSegmentSubnet(IPAddress.Parse("172.16.5.130"), 26);
            Assert.Equal(byPrefix.GetAddresses(), byMask.GetAddresses());
            Assert.Equal("172.16.5.128", byMask.GetAddresses().First().ToString());
            Assert.Equal(64, byMask.GetAddresses().Count);

            // The subnet at the top of the address space ends at 255.255.255.255 instead of wrapping round to 0.0.0.0.
            var top = Task.Run(() => new IPSegmentSubnet(IPAddress.Parse("255.255.255.254"), 31).GetAddresses());
            // The listing runs on a task with a 10-second limit, so a listing that never ends
            // fails the test instead of hanging it.
            Assert.True(top.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "255.255.255.254", "255.255.255.255" }, top.Result.Select(a => a.ToString()));
        }
    }
}
