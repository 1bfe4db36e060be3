// Stand-in for the agent core's IPv4 helpers: ARP entries, address/number conversion and the
// hosts of a subnet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace AlveNix.Cag.Core.Util.Net
{
    public class ArpEntry
    {
        public IPAddress Address { get; set; }
        public string MacAddress { get; set; }
    }

    public static class IPAddressExtensions
    {
        /// <summary>
        /// hostOrder true: the address as a number, first octet highest (10.0.0.2 is 0x0A000002).
        /// false: the four octets in network order read as one machine word, as Win32's IPAddr
        /// holds them.
        /// </summary>
        public static uint ToUInt32(this IPAddress address, bool hostOrder)
        {
            var bytes = address.GetAddressBytes();
            if (bytes.Length != 4)
            {
                throw new ArgumentException("Not an IPv4 address", "address");
            }
            return hostOrder
                ? ((uint)bytes[0] << 24) | ((uint)bytes[1] << 16) | ((uint)bytes[2] << 8) | bytes[3]
                : BitConverter.ToUInt32(bytes, 0);
        }
    }

    public static class IpHelpers
    {
        /// <summary>"10.0.0.2" gives 0x0A000002.</summary>
        public static uint ParseIp(string ip)
        {
            return IPAddress.Parse(ip).ToUInt32(true);
        }

        public static string ToIpString(uint ip)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", ip >> 24, (ip >> 16) & 0xFF, (ip >> 8) & 0xFF, ip & 0xFF);
        }

        internal static int PortFromEnvironment(string name, int defaultPort)
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.None, CultureInfo.InvariantCulture, out port) ? port : defaultPort;
        }
    }

    /// <summary>The IPv4 subnet of an address and its mask.</summary>
    public class IpSegment
    {
        private readonly uint _network;
        private readonly uint _broadcast;

        public IpSegment(string ip, string mask)
        {
            var m = IpHelpers.ParseIp(mask);
            _network = IpHelpers.ParseIp(ip) & m;
            _broadcast = _network | ~m;
        }

        /// <summary>Usable host addresses: all but the network and broadcast addresses.</summary>
        public uint NumberOfHosts
        {
            get { return _broadcast - _network > 1 ? _broadcast - _network - 1 : 0; }
        }

        public IEnumerable<uint> Hosts
        {
            get
            {
                for (var host = _network + 1; host < _broadcast; host++)
                {
                    yield return host;
                }
            }
        }

        public static bool AddressInRange(IPAddress address, IPAddress ip, IPAddress mask)
        {
            var m = mask.ToUInt32(true);
            return (address.ToUInt32(true) & m) == (ip.ToUInt32(true) & m);
        }
    }
}
