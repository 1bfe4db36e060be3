/*
 * A segment of exactly one address. GetAddresses returns the same fixed-size one-element array on
 * every call, so callers must not add to it.
 */
using System.Collections.Generic;
using System.Net;

namespace WindowsAgent.Deployment.Net
{
    public sealed class IPSegmentSingle : IPSegment
    {
        private readonly IList<IPAddress> result;
        
        public IPSegmentSingle(IPAddress address)
        {
            result = new[] { address };
        }

        public override IList<IPAddress> GetAddresses()
        {
            return result;
        }

        public override bool Containt(IPAddress address)
        {
            // Compares with IPAddress.Equals, by value.
            return result.Contains(address);
        }
    }
}
