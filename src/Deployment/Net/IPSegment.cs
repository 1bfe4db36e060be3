/*
 * Base of the IP segments (single address, range, subnet, composite): the address list and
 * membership test, plus the IPv4 conversions the segments share. Addresses convert to numbers in
 * network order, so a numeric loop walks the addresses in their natural order.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace WindowsAgent.Deployment.Net
{
    public abstract class IPSegment
    {
        public abstract IList<IPAddress> GetAddresses();

        public abstract bool Containt(IPAddress address);

        protected static uint ToUInt32(IPAddress address)
        {
            return BitConverter.ToUInt32(Reverse(address.GetAddressBytes()), 0);
        }

        protected static IPAddress FromUInt32(uint value)
        {
            return new IPAddress(Reverse(BitConverter.GetBytes(value)));
        }

        // Turns network-order bytes into host order and back; a no-op on big-endian hosts.
        protected static byte[] Reverse(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }
    }
}
