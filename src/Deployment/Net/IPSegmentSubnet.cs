/*
 * Describes a subnet by an address and a mask, given either as a prefix length or as a mask
 * address. Listing and membership are handed to an IPSegmentRange rebuilt from them on every call.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace WindowsAgent.Deployment.Net
{
    public sealed class IPSegmentSubnet : IPSegment
    {
        private readonly IPAddress _address;
        private readonly IPAddress _mask;

        public IPSegmentSubnet(IPAddress address, byte mask)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            _address = address;
            // Prefix 24 gives ~(0xFFFFFFFF >> 24) = 0xFFFFFF00. Values of 32 and above are
            // special-cased because C# uses only the low five bits of a uint shift count, so >> 32
            // would act as >> 0 and yield mask 0.
            var bytes = BitConverter.GetBytes(mask >= 32 ? uint.MaxValue : ~(uint.MaxValue >> mask));
            _mask = new IPAddress(Reverse(bytes));
        }
        public IPSegmentSubnet(IPAddress address, IPAddress mask)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            if (mask == null)
            {
                throw new ArgumentNullException("mask");
            }
            _address = address;
            _mask = mask;
        }

        public override IList<IPAddress> GetAddresses()
        {
            return GetRange().GetAddresses();
        }

        private IPSegmentRange GetRange()
        {
            var mask = BitConverter.ToUInt32(Reverse(_mask.GetAddressBytes()), 0);
            var address = BitConverter.ToUInt32(Reverse(_address.GetAddressBytes()), 0);

            var from = address & mask;
            var to = address | ~mask;

            var fromAddress = new IPAddress(Reverse(BitConverter.GetBytes(from)));
            var toAddress = new IPAddress(Reverse(BitConverter.GetBytes(to)));
            return new IPSegmentRange(fromAddress, toAddress);
        }


        public override bool Containt(IPAddress address)
        {
            return GetRange().Containt(address);
        }
    }
}
