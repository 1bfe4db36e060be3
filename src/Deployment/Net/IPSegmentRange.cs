/*
 * An inclusive IPv4 range. Both endpoints are converted with ToUInt32 and compared as unsigned
 * numbers, and GetAddresses lists every value between them.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace WindowsAgent.Deployment.Net
{
    public sealed class IPSegmentRange : IPSegment
    {
        private readonly IPAddress _from;
        private readonly IPAddress _to;
        public IPSegmentRange(IPAddress from, IPAddress to)
        {
            if (from == null)
            {
                throw new ArgumentNullException("from");
            }

            if (to == null)
            {
                throw new ArgumentNullException("to");
            }
            _from = from;
            _to = to;
        }
        public override IList<IPAddress> GetAddresses()
        {
            // If from converts to a larger number than to, the loop never runs and the list is
            // empty, and Containt is false for every address.
            var from = ToUInt32(_from);
            var to = ToUInt32(_to);

            var result = new List<IPAddress>();

            // A wider counter, so that a range ending at 255.255.255.255 does not wrap to 0 and loop forever.
            for (var i = (ulong)from; i <= to; i++)
            {
                // The cast cannot overflow because i never exceeds to. A range of n values yields
                // n entries, all held in memory at once.
                result.Add(FromUInt32((uint)i));
            }

            return result;
        }

        public override bool Containt(IPAddress ip)
        {
            var from = ToUInt32(_from);
            var to = ToUInt32(_to);
            var current = ToUInt32(ip);

            return from <= current && current <= to;
        }
    }
}
